-- Sample B4 database: sqlite3 <data folder>/B4.db < db/B4.sql
CREATE TABLE Eingang (DatumZeit TEXT, ReferenzKey TEXT, SenderID TEXT, ReceiverID TEXT, Nachrichtentyp TEXT);
