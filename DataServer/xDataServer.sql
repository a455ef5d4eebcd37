-- Result dictionary, calculations, locking and QC
CREATE TABLE IF NOT EXISTS resultstatic (
   rs_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
   rs_code VARCHAR(20),
   rs_name VARCHAR(100),
   rs_type INT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS alpharesults (
   ars_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
   ars_rsid INT,
   ars_desc VARCHAR(100),
   KEY (ars_rsid)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS calculations (
   calc_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
   calc_rsid INT,
   calc_formula VARCHAR(255)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS locking (
   lock_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
   lock_sid INT NOT NULL,
   lock_type INT,
   UNIQUE KEY (lock_sid)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS qcm (
   qcm_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
   qcm_lotno VARCHAR(50),
   qcm_dtexpire DATETIME NOT NULL DEFAULT '9999-12-31 23:59:59'
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS qcmap (
   qcmap_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
   qcmap_cupid VARCHAR(50),
   qcmap_instid INT,
   qcmap_qcmid INT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS qcdef (
   qcdef_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
   qcdef_qcmid INT,
   qcdef_instid INT,
   qcdef_rsid INT,
   qcdef_mean DOUBLE,
   qcdef_sd DOUBLE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS qccup (
   qcc_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
   qcc_qcmid INT,
   qcc_instid INT,
   qcc_cup VARCHAR(50),
   qcc_wid INT,
   qcc_referenceby INT,
   qcc_status VARCHAR(2),
   qcc_dtcreated DATETIME NOT NULL DEFAULT '0001-01-01 00:00:00'
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS qccresults (
   qccr_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
   qccr_qccid INT,
   qccr_rsid INT,
   qccr_status VARCHAR(2),
   qccr_result VARCHAR(50),
   qccr_dtrun DATETIME NOT NULL DEFAULT '0001-01-01 00:00:00',
   qccr_sd VARCHAR(20),
   qccr_wg VARCHAR(100)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
-- Lab data: patients, visits, samples, orders, cups and results
CREATE TABLE IF NOT EXISTS patients (
  pt_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  pt_mrn VARCHAR(64), pt_lname VARCHAR(64), pt_fname VARCHAR(64), pt_mi VARCHAR(8),
  pt_sex VARCHAR(1), pt_dob DATETIME DEFAULT '0001-01-01 00:00:00', pt_ssn VARCHAR(16),
  pt_dtcreate DATETIME DEFAULT '0001-01-01 00:00:00'
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS visits (
  v_idx INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  v_id VARCHAR(64), v_pid INT, v_type INT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS samples (
  s_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  s_pid INT, s_vid INT, s_accno VARCHAR(64), s_status VARCHAR(4),
  s_dtcollected DATETIME DEFAULT '0001-01-01 00:00:00', s_dtreceived DATETIME DEFAULT '0001-01-01 00:00:00',
  s_dtordered DATETIME DEFAULT '0001-01-01 00:00:00', s_dtcreate DATETIME DEFAULT '0001-01-01 00:00:00',
  s_reviewed TINYINT(1) DEFAULT 0, s_orderlocation INT, s_invoiced TINYINT(1) NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS orders (
  o_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  o_sid INT, o_tsid INT, o_status VARCHAR(4), o_reviewed TINYINT(1) DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS cups (
  cup_idx INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  cup_id VARCHAR(64), cup_sid INT, cup_wid INT, cup_instrument INT, cup_status VARCHAR(4)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS cresults (
  cr_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  cr_cup INT, cr_rid INT, cr_rsid INT, cr_rstatus VARCHAR(4),
  cr_dtdwn DATETIME DEFAULT '0001-01-01 00:00:00',
  cr_raw VARCHAR(255), cr_comment TEXT, cr_resflag VARCHAR(8), cr_refrng VARCHAR(64), cr_units VARCHAR(32)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
-- r_type is not stored: it is read as resultstatic.rs_type
CREATE TABLE IF NOT EXISTS results (
  r_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  r_sid INT, r_oid INT, r_rsid INT, r_raw TEXT, r_status VARCHAR(4),
  r_dtresultin DATETIME DEFAULT '0001-01-01 00:00:00', r_resultinfrom VARCHAR(64),
  r_instid INT, r_resultinby INT, r_comment TEXT, r_refflag VARCHAR(8), r_range VARCHAR(64), r_units VARCHAR(32)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS teststatic (
  ts_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ts_code VARCHAR(32), ts_name VARCHAR(128), ts_primarycontainer INT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS testresults (
  tr_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  tr_tsid INT, tr_rsid INT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS containerstatic (
  cs_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  cs_name VARCHAR(64), cs_notes TEXT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
-- inst_guid is the device's dev_guid ("B" string)
CREATE TABLE IF NOT EXISTS instruments (
  inst_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  inst_guid VARCHAR(38), inst_attributes INT DEFAULT 0, inst_referenceby INT DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS workstations (
  w_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  w_name VARCHAR(64), w_type INT, w_instid INT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS workstationresults (
  x_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  x_wid INT, x_rsid INT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS resultequates (
  re_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  re_instid INT, icode VARCHAR(32), rsid INT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS testequates (
  te_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  te_instid INT, icode VARCHAR(32), tsid INT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
-- sex '' = either; ages in days
CREATE TABLE IF NOT EXISTS refranges (
  rr_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  rr_rsid INT, rr_sex VARCHAR(1) DEFAULT '', rr_agelo INT DEFAULT 0, rr_agehi INT DEFAULT 999999,
  rr_lo DOUBLE, rr_hi DOUBLE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
-- def_name is an entity column (pt_sex, v_type, s_status ...) or 'unmatchedno', the counter
CREATE TABLE IF NOT EXISTS defaults (
  def_name VARCHAR(64) NOT NULL PRIMARY KEY,
  def_value VARCHAR(255)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS eventlog (
  ev_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ev_dt DATETIME DEFAULT '0001-01-01 00:00:00', ev_type INT, ev_source VARCHAR(64), ev_title VARCHAR(255), ev_message TEXT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
-- Outbound queue, faxes, devices, report printers
CREATE TABLE IF NOT EXISTS dsqueue (
  dsq_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  dsq_uid VARCHAR(38) NULL,
  dsq_status INT NOT NULL DEFAULT 0,
  dsq_type INT NOT NULL DEFAULT 0,
  dsq_messagetype INT NOT NULL DEFAULT 0,
  dsq_datatype INT NOT NULL DEFAULT 0,
  dsq_data LONGBLOB NULL,
  dsq_destdevice VARCHAR(38) NULL,
  dsq_sourceUID VARCHAR(38) NULL,
  dsq_sourcedevice VARCHAR(38) NULL,
  dsq_exceptions TEXT NULL,
  dsq_dtadd DATETIME NOT NULL DEFAULT '0001-01-01 00:00:00',
  dsq_dtdstry DATETIME NOT NULL DEFAULT '0001-01-01 00:00:00',
  dsq_dtcomplete DATETIME NOT NULL DEFAULT '0001-01-01 00:00:00',
  KEY ix_dsq_uid (dsq_uid)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS faxque (
  fax_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  fax_destdevice VARCHAR(38) NULL,
  fax_messageUid VARCHAR(38) NULL,
  fax_data LONGBLOB NULL,
  fax_phone VARCHAR(50) NULL,
  fax_message TEXT NULL,
  fax_status VARCHAR(20) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS devices (
  dev_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  dev_guid VARCHAR(38) NULL,
  dev_parent VARCHAR(38) NULL,
  dev_alias VARCHAR(100) NULL,
  dev_name VARCHAR(100) NULL,
  dev_type INT NOT NULL DEFAULT 0,
  dev_location INT NOT NULL DEFAULT 0,
  dev_status INT NOT NULL DEFAULT 0,
  KEY ix_dev_guid (dev_guid)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS reportprinters (
  rpd_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  rpd_devid INT NULL,
  rpd_regname VARCHAR(100) NULL,
  rpd_regvalue VARCHAR(255) NULL,
  rpd_regset TINYINT(1) NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
-- Reports: e-mail settings, system parameters, report output lists
CREATE TABLE IF NOT EXISTS email (
   email_devid INT NOT NULL PRIMARY KEY,
   email_auto TINYINT(1) NOT NULL DEFAULT 0,
   email_attributes INT NULL,
   email_dt DATETIME NOT NULL DEFAULT '0001-01-01 00:00:00'
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS sysparms (
   sys_name VARCHAR(64) NOT NULL PRIMARY KEY,
   sys_bool TINYINT(1) NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS soutlist (
   so_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
   so_sid INT NOT NULL,
   so_devid INT NOT NULL,
   so_dt DATETIME NOT NULL DEFAULT '0001-01-01 00:00:00',
   so_address VARCHAR(255) NULL,
   KEY (so_sid), KEY (so_devid)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS ooutlist (
   oo_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
   oo_oid INT NOT NULL,
   oo_devid INT NOT NULL,
   oo_dt DATETIME NOT NULL DEFAULT '0001-01-01 00:00:00',
   oo_address VARCHAR(255) NULL,
   KEY (oo_oid), KEY (oo_devid)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- HL7 and web portal
CREATE TABLE IF NOT EXISTS paramsys (
  ps_name VARCHAR(64) NOT NULL PRIMARY KEY,
  ps_value VARCHAR(255) NOT NULL DEFAULT ''
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS xdataservers (
  xds_name VARCHAR(64) NOT NULL PRIMARY KEY,
  xds_host VARCHAR(255) NOT NULL DEFAULT '',
  xds_port INT NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS xportalclients (
  ClientUid VARCHAR(38) NOT NULL PRIMARY KEY,
  ClientId VARCHAR(64) NOT NULL DEFAULT ''
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS hosts (
  host_devid INT NOT NULL PRIMARY KEY,
  host_Auto TINYINT(1) NOT NULL DEFAULT 0,
  host_attributes INT NULL,
  host_dt DATETIME NOT NULL DEFAULT '0001-01-01 00:00:00'
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS locations (
  loc_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  loc_clientuid VARCHAR(38) NOT NULL DEFAULT ''
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
