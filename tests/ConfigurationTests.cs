using SpaceBuilder.Components;
using SpaceBuilder.Pay.Account;
using SpaceBuilder.Pay.Providers;
using SpaceBuilder.Pay.SqlProviders;
using Xunit;

namespace SpaceBuilder.Pay.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void DefaultProviderIsTheConfiguredSqlProvider()
        {
            SqlTradeRecordDataProvider provider = Assert.IsType<SqlTradeRecordDataProvider>(TradeRecordDataProvider.Instance());
            Assert.Contains("127.0.0.1,14330", provider.ConnectionString);
        }

        [Fact]
        public void PayUrlsFollowTheConfiguredPatterns()
        {
            PayUrls urls = PayUrls.Instance();
            // The group enums are passed as ints, so Input and TradeFinished appear in the query
            // string as 11 and 21.
            Assert.Equal("/u/tom/Pay/ManageTradeRecords.aspx?TradeTypeGroup=11&TradeStatusGroup=21",
                urls.ManageTradeRecords(UserType.Person, "tom", (int)TradeTypeGroup.Input, (int)TradeStatusGroup.TradeFinished));
            Assert.Equal("/c/acme/Pay/DepositMoney.aspx", urls.DepositMoney(UserType.Company, "acme"));
            Assert.Equal("/u/tom/Pay/DrawMoney.aspx", urls.DrawMoney(UserType.Person, "tom"));
            // UserType 0 matches neither a person nor a company, so it is expected to give an
            // empty string.
            Assert.Equal("", urls.DrawMoney((UserType)0, "tom"));
        }
    }
}
