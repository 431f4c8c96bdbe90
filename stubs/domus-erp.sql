-- Sample DOMUS ERP database for the SqlClient stand-in (SQLite dialect): every table and column
-- DomusErpEndpoint reads and writes, with a few rows. Create it as <folder>/<catalog>.db.
CREATE TABLE TA0160_Adresse (
  AdressenLFN INTEGER PRIMARY KEY,
  AdressenAnrede TEXT, AdressenAnschrift TEXT, AdressenAnrede2 TEXT, AdressenAnrede3 TEXT, AdressenAnrede4 TEXT,
  AdressenvName1 TEXT, AdressenName1 TEXT, AdressenvName2 TEXT, AdressenName2 TEXT,
  AdressenvName3 TEXT, AdressenName3 TEXT, AdressenvName4 TEXT, AdressenName4 TEXT,
  AdressenStr TEXT, AdressenPostfach TEXT, AdressenLand TEXT, AdressenPLZ TEXT, AdressenOrt TEXT, AdressenOrtsteil TEXT,
  AdressenPostAnrede TEXT, AdressenPostAnschrift TEXT, AdressenPostAnrede2 TEXT, AdressenPostAnrede3 TEXT, AdressenPostAnrede4 TEXT,
  AdressenPostvName1 TEXT, AdressenPostName1 TEXT, AdressenPostvName2 TEXT, AdressenPostName2 TEXT,
  AdressenPostvName3 TEXT, AdressenPostName3 TEXT, AdressenPostvName4 TEXT, AdressenPostName4 TEXT,
  AdressenPostStr TEXT, AdressenPostPostfach TEXT, AdressenPostLand TEXT, AdressenPostPLZ TEXT, AdressenPostOrt TEXT, AdressenPostOrtsteil TEXT,
  AdressenTelPrivat TEXT, AdressenTelFirma TEXT, AdressenMobil TEXT, AdressenFax TEXT, AdressenEMAIL TEXT, AdressenHomepage TEXT,
  AdressenAlpha TEXT, AdressenKred SMALLINT, AdressenMieter SMALLINT, AdressenEIG SMALLINT, AdressenDeb SMALLINT,
  AdressenGeaendert DATETIME, AdressenGeaendertVon TEXT,
  AdressenTitel1LFN INT, AdressenTitel2LFN INT, AdressenTitel3LFN INT, AdressenTitel4LFN INT,
  AdressenAnschrift1LFN INT, AdressenAnschrift2LFN INT, AdressenAnschrift3LFN INT, AdressenAnschrift4LFN INT,
  AdressenPostTitel1LFN INT, AdressenPostTitel2LFN INT, AdressenPostTitel3LFN INT, AdressenPostTitel4LFN INT,
  AdressenPostAnschrift1LFN INT, AdressenPostAnschrift2LFN INT, AdressenPostAnschrift3LFN INT, AdressenPostAnschrift4LFN INT,
  UStVaMeldezeitraum INT, AdressePassiv SMALLINT);
CREATE TABLE TA0165_AdresseAP (
  AdresseAPLFN INTEGER PRIMARY KEY, AdressenLFN INT NOT NULL,
  AdressenAPAnrede TEXT, AdressenAPVorname TEXT, AdressenAPName TEXT, AdressenAPTelPrivat TEXT, AdressenAPTel TEXT,
  AdressenAPMobil TEXT, AdressenAPFax TEXT, AdressenAPeMail TEXT, AdressenAPAbteilung TEXT, AdressenAPFunktion TEXT,
  AdressenAPInfo TEXT, AdressenAPTitelLFN INT, AdressenAPAnschriftLFN INT);
CREATE TABLE TA0166_Anschrift (
  AdressenLFN INT NOT NULL, AnschriftArtLFN INT NOT NULL, Anschrift TEXT, Anrede TEXT, Anrede2 TEXT, Anrede3 TEXT, Anrede4 TEXT,
  Titel1LFN INT, Vorname1 TEXT, Name1 TEXT, Titel2LFN INT, Vorname2 TEXT, Name2 TEXT,
  Titel3LFN INT, Vorname3 TEXT, Name3 TEXT, Titel4LFN INT, Vorname4 TEXT, Name4 TEXT,
  Strasse TEXT, Postfach TEXT, Land TEXT, PLZ TEXT, Ort TEXT, Ortsteil TEXT, BundeslandNr INT, Branche TEXT,
  GueltigVon DATETIME, GueltigBis DATETIME,
  Anschrift1LFN INT, Anschrift2LFN INT, Anschrift3LFN INT, Anschrift4LFN INT);
CREATE TABLE TA0167_AdressArtLink (AdressenLFN INT NOT NULL, AdressArtLFN INT NOT NULL);
CREATE TABLE TA0169_AdresseKommunikation (
  KommunikationId UNIQUEIDENTIFIER PRIMARY KEY, AdressenLFN INT NOT NULL, AdresseApLFN INT, AnschriftArtLFN INT NOT NULL,
  KontaktartLFN INT NOT NULL, WertString TEXT, Created DATETIME, CreatedBy TEXT, Changed DATETIME, ChangedBy TEXT);
CREATE TABLE TA0200_Objekt (ObjektLFN INTEGER PRIMARY KEY, ObjektNR INT NOT NULL);
CREATE TABLE TA0300_MietEig (AdressenLFN INT NOT NULL, ObjektLFN INT NOT NULL);
CREATE TABLE TZ0902_Anschrift (AnschriftLFN INTEGER PRIMARY KEY, Anschrift TEXT NOT NULL);
CREATE TABLE TZ0916_Titel (TitelLFN INTEGER PRIMARY KEY, Titel TEXT NOT NULL);
CREATE TABLE TZ0918_AnschriftArt (AnschriftArtLFN INTEGER PRIMARY KEY, AnschriftArtBez TEXT);
CREATE TABLE TZ0919_Kontaktart (KontaktartLFN INTEGER PRIMARY KEY, KontaktTyp INT NOT NULL, Bezeichnung TEXT, WertTyp INT NOT NULL);
-- Serves "EXEC [dbo].[sp__Domus4000DataVersion]", which the stand-in runs as a SELECT.
CREATE TABLE sp__Domus4000DataVersion (BuildNumber TEXT);

INSERT INTO sp__Domus4000DataVersion VALUES ('4.0.1200');
INSERT INTO TZ0902_Anschrift VALUES (1, 'Herr'), (2, 'Frau'), (3, 'Firma');
INSERT INTO TZ0916_Titel VALUES (1, 'Dr.'), (2, 'Prof.');
INSERT INTO TZ0918_AnschriftArt VALUES (0, 'Standardanschrift'), (1, 'Postanschrift');
INSERT INTO TZ0919_Kontaktart VALUES (1, 1, 'Telefon geschäftlich', 1), (2, 2, 'Fax', 1), (3, 1, 'Mobil', 1),
  (4, 3, 'E-Mail', 2), (5, 4, 'Internet', 3), (6, 1, 'Telefon privat', 1), (7, 1, 'Telefon Notdienst', 1);
INSERT INTO TA0160_Adresse (AdressenLFN, AdressenAnrede, AdressenAnschrift, AdressenvName1, AdressenName1, AdressenStr,
  AdressenLand, AdressenPLZ, AdressenOrt, AdressenPostStr, AdressenPostPLZ, AdressenPostOrt, AdressenAlpha,
  AdressenKred, AdressenMieter, AdressenEIG, AdressenDeb, AdressenGeaendert, AdressenGeaendertVon,
  AdressenTitel1LFN, AdressenAnschrift1LFN, UStVaMeldezeitraum, AdressePassiv) VALUES
  (1, 'Sehr geehrter Herr Dr. Meyer', 'Herr', 'Hans', 'Meyer', 'Lindenstraße 4', 'D', '10115', 'Berlin',
   'Postfachweg 1', '10117', 'Berlin', 'MEYER', 0, 1, 0, 0, '2025-03-01 09:30:00', 'Verwaltung', 1, 1, 0, 0),
  (2, 'Sehr geehrte Damen und Herren', 'Firma', '', 'Hausmeister Schulz GmbH', 'Gartenweg 12', 'D', '04109', 'Leipzig',
   NULL, NULL, NULL, 'SCHULZ', 1, 0, 0, 0, '2025-03-02 14:00:00', 'Verwaltung', NULL, 3, 0, 0),
  (3, NULL, NULL, '', 'Leerstand Lindenstraße 4 EG', NULL, 'D', '10115', 'Berlin', NULL, NULL, NULL, 'LEERSTAND',
   0, 0, 1, 0, NULL, NULL, NULL, NULL, 0, 0);
INSERT INTO TA0165_AdresseAP (AdresseAPLFN, AdressenLFN, AdressenAPAnrede, AdressenAPVorname, AdressenAPName, AdressenAPTel,
  AdressenAPeMail, AdressenAPAbteilung, AdressenAPFunktion, AdressenAPTitelLFN, AdressenAPAnschriftLFN) VALUES
  (1, 1, 'Sehr geehrte Frau Meyer', 'Erika', 'Meyer', '030 1234567', 'erika.meyer@example.org', NULL, NULL, NULL, 2),
  (2, 2, 'Sehr geehrter Herr Schulz', 'Karl', 'Schulz', '0341 765432', 'k.schulz@example.org', 'Technik', 'Hausmeister', NULL, 1);
INSERT INTO TA0166_Anschrift (AdressenLFN, AnschriftArtLFN, Anschrift, Anrede, Titel1LFN, Vorname1, Name1, Strasse, PLZ, Ort, GueltigVon) VALUES
  (1, 1, 'Herr', 'Sehr geehrter Herr Dr. Meyer', 1, 'Hans', 'Meyer', 'Postfachweg 1', '10117', 'Berlin', '2024-01-01 00:00:00');
INSERT INTO TA0167_AdressArtLink VALUES (1, 2), (2, 5), (3, 1);
INSERT INTO TA0169_AdresseKommunikation VALUES
  ('6F1C2B64-0D43-4F1E-9A51-2E0C7D3B1A01', 1, NULL, 0, 1, '030 7654321', '2025-03-01 09:30:00', 'Verwaltung', '2025-03-01 09:30:00', 'Verwaltung'),
  ('6F1C2B64-0D43-4F1E-9A51-2E0C7D3B1A02', 1, NULL, 0, 4, 'hans.meyer@example.org', '2025-03-01 09:30:00', 'Verwaltung', '2025-03-01 09:30:00', 'Verwaltung'),
  ('6F1C2B64-0D43-4F1E-9A51-2E0C7D3B1A03', 1, 1, 0, 3, '0170 1111111', '2025-03-01 09:30:00', 'Verwaltung', '2025-03-01 09:30:00', 'Verwaltung'),
  ('6F1C2B64-0D43-4F1E-9A51-2E0C7D3B1A04', 2, NULL, 0, 7, '0341 999999', '2025-03-02 14:00:00', 'Verwaltung', '2025-03-02 14:00:00', 'Verwaltung');
INSERT INTO TA0200_Objekt VALUES (1, 100), (2, 205);
INSERT INTO TA0300_MietEig VALUES (1, 1), (3, 1), (3, 2);
