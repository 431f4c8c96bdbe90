-- Sample DOMUS 1000 database for the OleDb stand-in (SQLite dialect): the tables and columns
-- Domus1000Endpoint reads and writes, with a few rows. The connection string's Data Source is
-- this file.
CREATE TABLE Datenbankversion (Version TEXT);
CREATE TABLE Adressen (
  AdressNr INTEGER PRIMARY KEY, Titel TEXT, Vorname TEXT, Name TEXT, Firma TEXT, Abteilung TEXT, Suchbegriff TEXT,
  Strasse TEXT, Postfach TEXT, Land TEXT, PLZ TEXT, Ort TEXT,
  TelGeschaeftlich TEXT, TelGeschaeftlich2 TEXT, TelPrivat TEXT, TelPrivat2 TEXT, Mobil TEXT, Mobil2 TEXT,
  Fax TEXT, EMail TEXT, EMail2 TEXT, Homepage TEXT,
  MieterEigentuemer SMALLINT NOT NULL DEFAULT 0, Kreditor SMALLINT NOT NULL DEFAULT 0, Debitor SMALLINT NOT NULL DEFAULT 0,
  ObjektNummern TEXT, Geaendert DATETIME, GeaendertVon TEXT);
CREATE TABLE Ansprechpartner (
  AnsprechpartnerNr INTEGER PRIMARY KEY, AdressNr INT NOT NULL, Titel TEXT, Vorname TEXT, Name TEXT, Abteilung TEXT,
  TelGeschaeftlich TEXT, Mobil TEXT, Fax TEXT, EMail TEXT, Geaendert DATETIME, GeaendertVon TEXT);
CREATE TABLE Termine (
  TerminNr INTEGER PRIMARY KEY, Betreff TEXT, Notiz TEXT, Ort TEXT, Beginn DATETIME, Ende DATETIME, Benutzer TEXT,
  MandantNr INT, KreisNr INT, ObjektNr INT, EinheitNr INT, MieterNr INT, AdressNr INT, Geaendert DATETIME, GeaendertVon TEXT);

INSERT INTO Datenbankversion VALUES ('1000.25.1');
INSERT INTO Adressen (AdressNr, Titel, Vorname, Name, Firma, Suchbegriff, Strasse, Land, PLZ, Ort, TelPrivat, Mobil, EMail,
  MieterEigentuemer, Kreditor, Debitor, ObjektNummern, Geaendert, GeaendertVon) VALUES
  (1, 'Dr.', 'Hans', 'Meyer', NULL, 'MEYER', 'Lindenstraße 4', 'D', '10115', 'Berlin', '030 7654321', NULL, 'hans.meyer@example.org',
   1, 0, 0, '100', '2025-03-01 09:30:00', 'Verwaltung'),
  (2, NULL, NULL, 'Schulz', 'Hausmeister Schulz GmbH', 'SCHULZ', 'Gartenweg 12', 'D', '04109', 'Leipzig', NULL, '0170 2222222', 'info@schulz.example.org',
   0, 1, 0, NULL, '2025-03-02 14:00:00', 'Verwaltung'),
  (3, NULL, NULL, 'Leerstand Lindenstraße 4 EG', NULL, 'LEERSTAND', 'Lindenstraße 4', 'D', '10115', 'Berlin', NULL, NULL, NULL,
   0, 0, 0, '100,205', NULL, NULL);
INSERT INTO Ansprechpartner (AnsprechpartnerNr, AdressNr, Vorname, Name, Abteilung, TelGeschaeftlich, EMail, Geaendert, GeaendertVon) VALUES
  (1, 2, 'Karl', 'Schulz', 'Technik', '0341 765432', 'k.schulz@example.org', '2025-03-02 14:00:00', 'Verwaltung');
INSERT INTO Termine (TerminNr, Betreff, Notiz, Ort, Beginn, Ende, Benutzer, MandantNr, ObjektNr, AdressNr, Geaendert, GeaendertVon) VALUES
  (1, 'Wohnungsübergabe', 'Schlüssel mitbringen', 'Lindenstraße 4', '2025-04-02 10:00:00', '2025-04-02 11:00:00', 'Verwaltung',
   1, 100, 1, '2025-03-03 08:00:00', 'Verwaltung');
