CREATE TABLE tblemployee (
    paycode nvarchar(10) NOT NULL PRIMARY KEY,
    empname nvarchar(100) NOT NULL,
    active char(1) NOT NULL
);

CREATE TABLE tbltimeregister (
    paycode nvarchar(10) NOT NULL,
    dateoffice datetime NOT NULL,
    in1 datetime NULL,
    out2 datetime NULL
);

CREATE TABLE TBLAUDITTRIAL (
    CARDNO nvarchar(10) NOT NULL,
    OFFICEPUNCH datetime NOT NULL
);
