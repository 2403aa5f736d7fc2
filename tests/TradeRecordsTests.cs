/*
 * Runs TradeRecords against the database that StandIns sets up, covering creation and reads,
 * status changes with their pay log, deletion, lookup by related item, and filtered, sorted and
 * paged queries. It also covers notify logs and the balance effects of each trade type. Each test
 * uses its own user ids, from 101 to 110, and NewTrade gives GUID-based order numbers, so tests
 * sharing the database do not see each other's rows.
 */
using System.Linq;
using SpaceBuilder.Components;
using SpaceBuilder.Pay.Account;
using TunyNet.Data.Utils;
using Xunit;

namespace SpaceBuilder.Pay.Tests
{
    public class TradeRecordsTests
    {
        public TradeRecordsTests()
        {
            // Reading Gateway forces StandIns' static initialization, and with it the database
            // setup, before any test body runs.
            Assert.NotNull(StandIns.Gateway);
        }

        [Fact]
        public void CreateTradeRecordStoresTheTrade()
        {
            TradeRecord created = StandIns.NewTrade(101, TradeType.Deposit, TradeStatus.WaitBuyerPay, 12.5m);

            TradeRecord stored = TradeRecords.GetTradeRecord(created.OrderNumber, false, true);
            Assert.Equal(101, stored.UserID);
            Assert.Equal(TradeType.Deposit, stored.TradeType);
            Assert.Equal(TradeStatus.WaitBuyerPay, stored.TradeStatus);
            // NewTrade sets a price but no quantity, and TradeSum is expected to equal that price.
            Assert.Equal(12.5m, stored.TradeSum);
            Assert.Equal("seller@shop.example", stored.SellerPayAccount);
            // CreateDate must be set when the trade is stored, so it falls within the last minute.
            Assert.True(stored.CreateDate > System.DateTime.Now.AddMinutes(-1));
        }

        [Fact]
        public void SetTradeStatusSavesTheStatusAndAppendsThePayLog()
        {
            TradeRecord record = StandIns.NewTrade(102, TradeType.Deposit, TradeStatus.WaitBuyerPay, 1);

            // Notes are appended in call order with nothing between them, so the ";" inside each
            // note is the only separator.
            TradeRecords.SetTradeStatus(record.OrderNumber, TradeStatus.WaitSellerSendGoods, "first;");
            TradeRecords.SetTradeStatus(record.OrderNumber, TradeStatus.WaitBueryConfirmGoods, "second;");

            TradeRecord stored = TradeRecords.GetTradeRecord(record.OrderNumber);
            Assert.Equal(TradeStatus.WaitBueryConfirmGoods, stored.TradeStatus);
            Assert.Equal("first;second;", stored.PayLog);
        }

        [Fact]
        public void DeleteTradeRecordRemovesOnlyAnUnpaidTradeFromTheList()
        {
            TradeRecord unpaid = StandIns.NewTrade(103, TradeType.Deposit, TradeStatus.WaitBuyerPay, 1);
            TradeRecord paid = StandIns.NewTrade(103, TradeType.Deposit, TradeStatus.TradeFinished, 1);
            TradeQuery query = new TradeQuery { UserID = 103 };
            Assert.Equal(2, TradeRecords.GetTradeRecords(query).TotalRecords);

            // Deleting the finished trade is expected to leave it in place. Only the WaitBuyerPay
            // trade disappears.
            TradeRecords.DeleteTradeRecord(unpaid.OrderNumber);
            TradeRecords.DeleteTradeRecord(paid.OrderNumber);

            Assert.Equal(new[] { paid.OrderNumber }, TradeRecords.GetTradeRecords(query).Records.Select(r => r.OrderNumber));
        }

        [Fact]
        public void TradesAreFoundByOrderNumberAndByRelatedItem()
        {
            // Built directly rather than through NewTrade so that RelativeItemID and BuyerUserID
            // can be set.
            TradeRecord record = new TradeRecord(104) { OrderNumber = "R104", TradeType = TradeType.DepositForReward, RelativeItemID = 7, BuyerUserID = 104 };
            TradeRecords.CreateTradeRecord(record);

            Assert.Equal(7, TradeRecords.GetTradeRecord("R104").RelativeItemID);
            Assert.Equal("R104", TradeRecords.GetTradeRecordByRelativeItemID(7, TradeType.DepositForReward, 104).OrderNumber);
            // An item id with no matching trade gives null rather than an exception.
            Assert.Null(TradeRecords.GetTradeRecordByRelativeItemID(8, TradeType.DepositForReward, 104));
        }

        [Fact]
        public void GetTradeRecordsFiltersSortsAndPages()
        {
            TradeRecord deposit = StandIns.NewTrade(105, TradeType.Deposit, TradeStatus.TradeFinished, 1);
            TradeRecord drawOpen = StandIns.NewTrade(105, TradeType.DrawMoney, TradeStatus.WaitBuyerPay, 1);
            TradeRecord drawClosed = StandIns.NewTrade(105, TradeType.DrawMoney, TradeStatus.TradeCanceled, 1);
            StandIns.NewTrade(106, TradeType.Deposit, TradeStatus.TradeFinished, 1);

            // Underway is expected to include WaitBuyerPay but neither TradeFinished nor
            // TradeCanceled. User 106's trade is excluded by UserID.
            Assert.Equal(new[] { drawOpen.OrderNumber }, TradeRecords.GetTradeRecords(new TradeQuery { UserID = 105, TradeStatusGroup = TradeStatusGroup.Underway })
                .Records.Select(r => r.OrderNumber));
            // Input covers Deposit, and Output below covers DrawMoney.
            Assert.Equal(new[] { deposit.OrderNumber }, TradeRecords.GetTradeRecords(new TradeQuery { UserID = 105, TradeTypeGroup = TradeTypeGroup.Input })
                .Records.Select(r => r.OrderNumber));
            // With no SortOrder set, drawClosed, which was created after drawOpen, is expected to
            // come first.
            Assert.Equal(new[] { drawClosed.OrderNumber, drawOpen.OrderNumber }, TradeRecords.GetTradeRecords(new TradeQuery { UserID = 105, TradeTypeGroup = TradeTypeGroup.Output })
                .Records.Select(r => r.OrderNumber));

            // In ascending order the three trades are deposit, drawOpen and drawClosed. With
            // PageSize 2, page 0 holds the first two and page 1 holds only drawClosed.
            // TotalRecords still counts all three matches.
            PagingDataSet<TradeRecord> secondPage = TradeRecords.GetTradeRecords(
                new TradeQuery { UserID = 105, SortOrder = SortOrder.Ascending, PageIndex = 1, PageSize = 2 });
            Assert.Equal(3, secondPage.TotalRecords);
            Assert.Equal(new[] { drawClosed.OrderNumber }, secondPage.Records.Select(r => r.OrderNumber));
        }

        [Fact]
        public void CreateNotifyLogWritesALogRow()
        {
            // Writes a row keyed by order number. No trade "L107" needs to exist.
            TradeRecords.CreateNotifyLog("L107", "SendOff", "/Pay/AliPayNotify.aspx?id=107");

            Assert.Equal("/Pay/AliPayNotify.aspx?id=107", StandIns.QueryValue("SELECT RawUrl FROM wl_Temp_PayLogs WHERE OrderNumber = @OrderNumber", "@OrderNumber", "L107"));
        }

        [Fact]
        public void BalanceRules()
        {
            // A deposit is credited once, to the cent, when it first finishes, even from two
            // notices at the same time.
            TradeRecord deposit = StandIns.NewTrade(108, TradeType.Deposit, TradeStatus.WaitBuyerPay, 19.99m);
            TradeRecords.GetTradeRecord(deposit.OrderNumber);
            // The barrier releases both tasks together so their SetTradeStatus calls overlap.
            // LongRunning gives each task its own thread, so neither waits for the other to free a
            // pool thread.
            System.Threading.Barrier barrier = new System.Threading.Barrier(2);
            System.Threading.Tasks.Task.WaitAll(Enumerable.Range(0, 2).Select(i => System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                barrier.SignalAndWait();
                TradeRecords.SetTradeStatus(deposit.OrderNumber, TradeStatus.TradeFinished, "");
            }, System.Threading.Tasks.TaskCreationOptions.LongRunning)).ToArray());
            // A third, later finish call must still leave one credit of 19.99.
            TradeRecords.SetTradeStatus(deposit.OrderNumber, TradeStatus.TradeFinished, "");
            Assert.Equal(19.99, StandIns.Balance(108, "RMBMoney"));

            // An open withdrawal reserves its amount; a cancel releases it.
            TradeRecord withdrawal = StandIns.NewTrade(109, TradeType.DrawMoney, TradeStatus.WaitBuyerPay, 5);
            // Creating an open withdrawal reserves its 5 in PrepayRMBMoney at once.
            Assert.Equal(5, StandIns.Balance(109, "PrepayRMBMoney"));
            TradeRecords.SetTradeStatus(withdrawal.OrderNumber, TradeStatus.TradeCanceled, "");
            // Cancelling a second time must not release the 5 again.
            TradeRecords.SetTradeStatus(withdrawal.OrderNumber, TradeStatus.TradeCanceled, "");
            Assert.Equal(0, StandIns.Balance(109, "PrepayRMBMoney"));

            // A reward income credits its seller only once it is finished.
            StandIns.NewTrade(110, TradeType.InputForReward, TradeStatus.WaitBuyerPay, 4);
            Assert.Equal(0, StandIns.Balance(110, "RMBMoney"));
            // A reward trade that is already finished when created credits its 4 immediately.
            StandIns.NewTrade(110, TradeType.InputForReward, TradeStatus.TradeFinished, 4);
            Assert.Equal(4, StandIns.Balance(110, "RMBMoney"));
        }
    }
}
