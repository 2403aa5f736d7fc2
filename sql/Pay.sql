-- Schema of the pay module for SQL Server: trade records, the notify log, the users' balances and
-- the stored procedures that SqlTradeRecordDataProvider and UserStatisticss call.

CREATE TABLE dbo.wl_UserTradeRecords (
    OrderNumber nvarchar(64) NOT NULL PRIMARY KEY,
    UserID int NOT NULL,
    SellerUserID int NOT NULL,
    Seller nvarchar(256) NULL,
    SellerPayAccount nvarchar(256) NULL,
    BuyerUserID int NOT NULL,
    Buyer nvarchar(256) NULL,
    BuyerPayAccount nvarchar(256) NULL,
    TradeType smallint NOT NULL,
    RelativeItemID int NOT NULL,
    Subject nvarchar(256) NULL,
    Body nvarchar(512) NULL,
    Price float NOT NULL,
    Number int NOT NULL,
    TradeDescription nvarchar(512) NULL,
    TradeStatus smallint NOT NULL,
    PayType smallint NOT NULL,
    PayLog nvarchar(3000) NULL,
    CreateDate datetime NOT NULL DEFAULT (getdate())
)
GO

CREATE TABLE dbo.wl_Temp_PayLogs (
    OrderNumber nvarchar(64) NULL,
    Action nvarchar(64) NULL,
    RawUrl ntext NULL
)
GO

CREATE TABLE dbo.wl_UserStatistics (
    UserID int NOT NULL PRIMARY KEY,
    RMBMoney float NOT NULL DEFAULT (0),
    PrepayRMBMoney float NOT NULL DEFAULT (0)
)
GO

-- @Action 0 creates the trade, 1 deletes it by @OrderNumber; a delete sends no other parameter.
CREATE PROCEDURE dbo.wl_UserTradeRecord_CreateDelete
    @Action int,
    @OrderNumber nvarchar(64),
    @UserID int = NULL,
    @SellerUserID int = NULL,
    @Seller nvarchar(256) = NULL,
    @SellerPayAccount nvarchar(256) = NULL,
    @BuyerUserID int = NULL,
    @Buyer nvarchar(256) = NULL,
    @BuyerPayAccount nvarchar(256) = NULL,
    @TradeType smallint = NULL,
    @RelativeItemID int = NULL,
    @Subject nvarchar(256) = NULL,
    @Body nvarchar(512) = NULL,
    @Price float = NULL,
    @Number int = NULL,
    @TradeDescription nvarchar(512) = NULL,
    @TradeStatus smallint = NULL,
    @PayType smallint = NULL,
    @PayLog nvarchar(512) = NULL
AS
SET NOCOUNT ON
IF @Action = 0
    INSERT INTO dbo.wl_UserTradeRecords (OrderNumber, UserID, SellerUserID, Seller, SellerPayAccount, BuyerUserID, Buyer, BuyerPayAccount,
        TradeType, RelativeItemID, Subject, Body, Price, Number, TradeDescription, TradeStatus, PayType, PayLog)
    VALUES (@OrderNumber, @UserID, @SellerUserID, @Seller, @SellerPayAccount, @BuyerUserID, @Buyer, @BuyerPayAccount,
        @TradeType, @RelativeItemID, @Subject, @Body, @Price, @Number, @TradeDescription, @TradeStatus, @PayType, @PayLog)
ELSE IF @Action = 1
    DELETE FROM dbo.wl_UserTradeRecords WHERE OrderNumber = @OrderNumber
GO

CREATE PROCEDURE dbo.wl_UserTradeRecord_SetTradeStatus
    @OrderNumber nvarchar(64),
    @TradeStatus smallint,
    @PayLog nvarchar(3000)
AS
SET NOCOUNT ON
UPDATE dbo.wl_UserTradeRecords SET TradeStatus = @TradeStatus, PayLog = @PayLog WHERE OrderNumber = @OrderNumber
GO

CREATE PROCEDURE dbo.wl_UserTradeRecord_Get
    @OrderNumber nvarchar(64)
AS
SET NOCOUNT ON
SELECT * FROM dbo.wl_UserTradeRecords WHERE OrderNumber = @OrderNumber
GO

CREATE PROCEDURE dbo.wl_UserTradeRecord_GetOrderNumberByRelativeItemID
    @RelativeItemID int,
    @TradeType smallint,
    @BuyerUserID int
AS
SET NOCOUNT ON
SELECT TOP 1 OrderNumber FROM dbo.wl_UserTradeRecords
WHERE RelativeItemID = @RelativeItemID AND TradeType = @TradeType AND BuyerUserID = @BuyerUserID
ORDER BY CreateDate DESC
GO

-- Runs @SqlPopulate, which selects order numbers, keeps them in its order, returns the full rows of
-- page @PageIndex (0 is the first) and the count of all that matched in @TotalRecords.
CREATE PROCEDURE dbo.wl_UserTradeRecords_GetSet
    @SqlPopulate ntext,
    @PageIndex int,
    @PageSize int,
    @TotalRecords int OUTPUT
AS
SET NOCOUNT ON
CREATE TABLE #PageIndex (IndexID int IDENTITY (1, 1) NOT NULL, OrderNumber nvarchar(64))
INSERT INTO #PageIndex (OrderNumber) EXEC (@SqlPopulate)
SET @TotalRecords = @@ROWCOUNT

SELECT R.* FROM dbo.wl_UserTradeRecords R INNER JOIN #PageIndex P ON R.OrderNumber = P.OrderNumber
WHERE P.IndexID > @PageIndex * @PageSize AND P.IndexID <= (@PageIndex + 1) * @PageSize
ORDER BY P.IndexID

DROP TABLE #PageIndex
GO

CREATE PROCEDURE dbo.wl_UserStatistics_ChangeRMBMoney
    @UserID int,
    @Amount float
AS
SET NOCOUNT ON
UPDATE dbo.wl_UserStatistics SET RMBMoney = RMBMoney + @Amount WHERE UserID = @UserID
IF @@ROWCOUNT = 0
    INSERT INTO dbo.wl_UserStatistics (UserID, RMBMoney) VALUES (@UserID, @Amount)
GO

CREATE PROCEDURE dbo.wl_UserStatistics_ChangePrepayRMBMoney
    @UserID int,
    @Amount float
AS
SET NOCOUNT ON
UPDATE dbo.wl_UserStatistics SET PrepayRMBMoney = PrepayRMBMoney + @Amount WHERE UserID = @UserID
IF @@ROWCOUNT = 0
    INSERT INTO dbo.wl_UserStatistics (UserID, PrepayRMBMoney) VALUES (@UserID, @Amount)
GO
