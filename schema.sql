CREATE TABLE downloads (id int PRIMARY KEY, filename nvarchar(260), mimetype nvarchar(100), ndownloads int NOT NULL DEFAULT 0);
CREATE TABLE appconfig (keyname nvarchar(100) PRIMARY KEY, keyvalue nvarchar(400));
INSERT INTO downloads (id, filename, mimetype) VALUES (1, 'files/readme.txt', 'text/plain');
INSERT INTO downloads (id, filename, mimetype) VALUES (2, 'files/notes.html', 'text/html');
INSERT INTO appconfig (keyname, keyvalue) VALUES ('sitename', 'Example downloads');
