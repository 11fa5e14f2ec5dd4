-- The tables that ws_AutoMailService reads and writes.
CREATE TABLE IF NOT EXISTS email_record (
  LedgerTransactionNo VARCHAR(50) NOT NULL,
  EmailAddress VARCHAR(500) NOT NULL,
  Test_ID VARCHAR(50) NOT NULL,
  PName VARCHAR(200),
  TestName VARCHAR(200),
  isHeader TINYINT NOT NULL DEFAULT 1,
  isPanel TINYINT NOT NULL DEFAULT 0,
  Mailing_Type VARCHAR(50) NOT NULL DEFAULT '',
  isSent TINYINT NOT NULL DEFAULT 0,
  dtEntry DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  dtSent DATETIME NULL
);

CREATE TABLE IF NOT EXISTS patient_labinvestigation_opd (
  LedgerTransactionNo VARCHAR(50) NOT NULL,
  BarcodeNo VARCHAR(50)
);

CREATE TABLE IF NOT EXISTS patient_labinvestigation_attachment (
  Test_ID VARCHAR(50) NOT NULL,
  FileUrl VARCHAR(500) NOT NULL,
  dtEntry DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);
