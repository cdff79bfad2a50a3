-- The tables, procedures and function that ChangeBalanceStored and SqlBulkCopyHelper use.

CREATE TABLE ent_Contacts (
    id_contact int NOT NULL,
    parentHolding_id int NULL
)
GO

CREATE TABLE ent_Agreement (
    id int NOT NULL,
    contactId int NOT NULL,
    isDocumentAccounting bit NOT NULL,
    isRealDocAccounting bit NULL
)
GO

CREATE TABLE ent_ChangeBalance (
    id int IDENTITY(1,1) NOT NULL,
    date datetime NOT NULL,
    agreement_id int NOT NULL,
    balance decimal(18,2) NOT NULL,
    changeBalanceType_id int NOT NULL,
    changeSum decimal(18,2) NOT NULL,
    entityKey nvarchar(100) NULL,
    deliveryBalance decimal(18,2) NOT NULL,
    entityType_id int NULL,
    entity_guid uniqueidentifier NULL,
    dateCompensation datetime NOT NULL,
    DebitoreDocumentKey nvarchar(100) NULL,
    DebitoreDocumentDate datetime NOT NULL
)
GO

-- The changes (deliveries, payments, returns, corrections) waiting to be calculated.
CREATE TABLE deb_ShortBalance (
    id int IDENTITY(1,1) NOT NULL,
    agreement_id int NOT NULL,
    date datetime NOT NULL,
    ChangeBalanceType int NOT NULL,
    changeSum decimal(18,2) NOT NULL,
    balance decimal(18,2) NOT NULL,
    entityKey nvarchar(100) NULL,
    entityType_id int NULL,
    entity_guid uniqueidentifier NULL,
    DebitoreDocumentKey nvarchar(100) NULL,
    DebitoreDocumentDate datetime NOT NULL
)
GO

CREATE PROCEDURE deb_GetShortBalances @byDate datetime, @agreement_id int
AS
    SELECT agreement_id, date, changeSum, balance, entityKey, entityType_id, entity_guid,
           DebitoreDocumentKey, DebitoreDocumentDate, ChangeBalanceType, 0 AS isNew
    FROM deb_ShortBalance
    WHERE agreement_id = @agreement_id AND date > @byDate
    ORDER BY date, id
GO

CREATE PROCEDURE dsh_ModifedableBalancesByDate @byDate datetime, @agreement_id int
AS
    SELECT agreement_id, date, changeSum, balance, entityKey, entityType_id, entity_guid,
           DebitoreDocumentKey, DebitoreDocumentDate, changeBalanceType_id AS ChangeBalanceType, id AS isNew
    FROM ent_ChangeBalance
    WHERE agreement_id = @agreement_id AND date < @byDate
    ORDER BY date, id
GO

-- Whether the agreement itself is on document accounting (1) or not (0).
CREATE FUNCTION dbo.IsRealDocumentAccounting (@agreement_id int)
RETURNS int
AS
BEGIN
    RETURN (SELECT CASE WHEN isDocumentAccounting = 1 THEN 1 ELSE 0 END FROM ent_Agreement WHERE id = @agreement_id)
END
GO
