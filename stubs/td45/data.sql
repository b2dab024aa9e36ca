-- Sample data for the td45 stand-in (loaded by stubs/td45/start after schema.sql).
SET search_path = dbo, public;

-- No BPersonAnschriftLandAusblenden setting: the app then hides 'AT' and 'A'.
INSERT INTO tblEinstellungGlobal(Name, Wert) VALUES ('EinrichtungBHLeistungID', '4711');

INSERT INTO tblLand(Land, Bezeichnung) VALUES ('AT', 'Österreich'), ('DE', 'Deutschland');

INSERT INTO tblPfleger(PflegerID, Vorname, Nachname) VALUES (1, 'Anna', 'Huber'), (2, 'Josef', 'Gruber');

INSERT INTO tblBezugspersonen(BPersonID, Anrede, Titel, Nachname, Vorname, Feld1, Anschrift, Postleitzahl, Ort, Land) VALUES
    (100, 'An das', NULL, 'Amt der Landesregierung', NULL, 'Abteilung Soziales', 'Hofgasse 12', '8010', 'Graz', 'AT'),
    (101, 'Frau', 'Dr.', 'Mustermann', 'Erika', NULL, 'Lindenstraße 5', '80331', 'München', 'DE');

INSERT INTO tblBezugspersonKostenträgerInfo(BPersonID, KTNummer, BLZ, KontoNr, BIC, IBAN, KontoID, UID) VALUES
    (100, 'KT-100', NULL, NULL, 'BKAUATWW', 'AT611904300234573201', 'D-100', 'ATU12345678'),
    (101, 'KT-101', '70150000', '1234567890', NULL, NULL, 'D-101', '');

INSERT INTO tblSenior(SeniorID, Vorname, Nachname, SeniorenNummer, SeniorenNummer1) VALUES
    (10, 'Karl', 'Berger', '10', 'S-10'),
    (11, 'Maria', 'Auer', '11', 'S-11'),
    (12, 'Franz', 'Ortner', '12', 'S-12'),
    (13, 'Rosa', 'Lang', '13', 'S-13');

INSERT INTO tblSenior1(SeniorID, VNummer1, Geburtsdatum) VALUES
    (10, '1234010140', '1940-01-01'),
    (11, '5678150345', '1945-03-15'),
    (12, '3456300650', '1950-06-30'),
    (13, '7890000000', NULL);

-- Senior 12 (invoice 591) and 13 (invoice 592) have no BH ids.
INSERT INTO tblSeniorBHLeistungIDs(SeniorId, Verpflegskosten, Eigenmittel) VALUES
    (10, 'V-10', 'E-10'),
    (11, 'V-11', 'E-11');

INSERT INTO tblRechnung(RechnungID, RNummer, Datum, PflegerID, RechnungsText) VALUES
    (588, 'R-2026-0588', '2026-11-30', 1, 'Zahlbar binnen 14 Tagen ohne Abzug.'),
    (589, 'R-2026-0589', '2026-11-30', 2, 'Zahlbar binnen 14 Tagen ohne Abzug.'),
    (590, 'R-2026-0590', '2026-12-01', 1, 'Gutschrift.'),
    (591, 'R-2026-0591', '2026-11-30', 1, 'Zahlbar binnen 14 Tagen ohne Abzug.'),
    (592, 'R-2026-0592', '2026-11-30', 1, 'Zahlbar binnen 14 Tagen ohne Abzug.'),
    (593, 'R-2026-0593', '2026-11-30', 1, 'Zahlbar binnen 14 Tagen ohne Abzug.');

-- One SenRechnungsPostenID per senior line.
INSERT INTO tblSeniorRechnungsPosten(SenRechnungsPostenID, SeniorID) VALUES
    (1, 10), (2, 10), (3, 10), (4, 10), (5, 11), (6, 11),   -- 588
    (7, 11),                                                -- 589
    (8, 10),                                                -- 590
    (9, 12),                                                -- 591
    (10, 13),                                               -- 592
    (11, 11);                                               -- 593

INSERT INTO tblBezugspersonRechnungsPosten
    (BPeRechnungsPostenID, SenRechnungsPostenID, RechnungID, BPersonID, Bezeichnung, Bezeichnung2, Anz, NettoBetrag, MwSt, Sortierung, Periode, Jahr) VALUES
    -- 588: BPerson 100, seniors 10 and 11
    (1, 1, 588, 100, 'Tarif 2 DZ', '01.11.2026 - 30.11.2026', 30, 100.00, 10, '01', NULL, NULL),
    (2, 2, 588, 100, 'Tarif 2 Abw.', '10.11.2026 - 12.11.2026', 3, 80.00, 10, '02', NULL, NULL),
    (3, 3, 588, 100, 'Eigenmittel', NULL, 1, -500.00, 0, '03', 11, 2026),
    (4, 4, 588, 100, 'Taschengeld', NULL, 1, -50.00, 0, '04', 11, 2026),
    (5, 5, 588, 100, 'Tarif 1', '01.11.2026 - 30.11.2026', 30, 90.00, 4, '05', NULL, NULL),
    (6, 6, 588, 100, 'Tarif 1', '01.11.2026 - 15.11.2026', 15, 20.00, 0, '06', NULL, NULL),
    -- 589: BPerson 101, senior 11 plus two general lines
    (7, 7, 589, 101, 'Tarif 3', '01.11.2026 - 30.11.2026', 30, 95.00, 10, '01', NULL, NULL),
    (8, NULL, 589, 101, 'Telefonkosten', NULL, 1, 12.50, 20, '02', NULL, NULL),
    (9, NULL, 589, 101, '', NULL, 1, 5.00, 0, '03', NULL, NULL),
    -- 590: credit note, BPerson 100, senior 10
    (10, 8, 590, 100, 'Tarif 2 DZ', '01.10.2026 - 31.10.2026', -2, 100.00, 10, '01', NULL, NULL),
    -- 591: BPerson 100, senior 12 (no BH id)
    (11, 9, 591, 100, 'Tarif 1', '01.11.2026 - 30.11.2026', 30, 90.00, 10, '01', NULL, NULL),
    -- 592: BPerson 100, senior 13 (no birth date)
    (12, 10, 592, 100, 'Tarif 1', '01.11.2026 - 30.11.2026', 30, 90.00, 10, '01', NULL, NULL),
    -- 593: BPerson 100, senior 11, a line with neither period nor Jahr/Periode
    (13, 11, 593, 100, 'Tarif 1', NULL, 30, 90.00, 10, '01', NULL, NULL);

INSERT INTO htblRechnungID(RechnungID, TaskID) VALUES
    (588, 1234), (588, 1235), (589, 1235), (590, 1235), (591, 1236), (592, 1237);
