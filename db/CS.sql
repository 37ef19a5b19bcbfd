-- Sample CS database: sqlite3 <data folder>/CS.db < db/CS.sql
CREATE TABLE Controls (Absender TEXT, Empfaenger TEXT, Datenaustauschreferenz TEXT, ControlKey TEXT, TransmitTime TEXT);
CREATE TABLE Nachrichten (Absender TEXT, Empfaenger TEXT, Datenaustauschreferenz TEXT, TransmitTime TEXT, Nachrichtentyp TEXT);
