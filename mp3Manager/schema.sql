-- The library database. App runs this when the database file has no tables.
CREATE TABLE Directories (
    Id integer PRIMARY KEY AUTOINCREMENT,
    Name nvarchar(255) NOT NULL,
    Parent_id integer REFERENCES Directories (Id),
    Added_date datetime
);

CREATE TABLE Files (
    Id integer PRIMARY KEY AUTOINCREMENT,
    Name nvarchar(255) NOT NULL,
    Directory_id integer NOT NULL REFERENCES Directories (Id),
    Rating tinyint NOT NULL DEFAULT 0,
    File_date datetime,
    Artist nvarchar(255),
    Title nvarchar(255),
    Album nvarchar(255),
    Artist_no_diacritics nvarchar(255),
    Title_no_diacritics nvarchar(255),
    Album_no_diacritics nvarchar(255),
    Track smallint,
    Disc smallint,
    Year smallint,
    Length int,
    Filesize integer,
    Bitrate smallint,
    Genre nvarchar(80),
    Crc nvarchar(64),
    Last_listened datetime,
    Listen_count int NOT NULL DEFAULT 0,
    Comment nvarchar,
    Added_date datetime
);

CREATE TABLE Lists (
    Id integer PRIMARY KEY AUTOINCREMENT,
    Name nvarchar(255) NOT NULL,
    Is_special bit NOT NULL DEFAULT 0,
    Created_date datetime,
    Changed_date datetime,
    Last_played_file_id integer,
    Comment nvarchar
);

CREATE TABLE Tags (
    Id integer PRIMARY KEY AUTOINCREMENT,
    Name nvarchar(255) NOT NULL,
    Comment nvarchar
);

CREATE TABLE File_list_map (
    File_id integer NOT NULL REFERENCES Files (Id) ON DELETE CASCADE,
    List_id integer NOT NULL REFERENCES Lists (Id) ON DELETE CASCADE,
    Position int,
    PRIMARY KEY (File_id, List_id)
);

CREATE TABLE File_tag_map (
    File_id integer NOT NULL REFERENCES Files (Id) ON DELETE CASCADE,
    Tag_id integer NOT NULL REFERENCES Tags (Id) ON DELETE CASCADE,
    PRIMARY KEY (File_id, Tag_id)
);

