/*
 * Starts the site once for the test class and drives its AliPay notify page over HTTP. SiteFixture
 * launches fastcgi-mono-server4 and nginx with addresses read from nginx.conf, polls the notify
 * page until it answers, and kills both processes when disposed. Each test creates a trade through
 * StandIns, registers a notify_id with StandIns.Gateway, then posts a notice signed with MD5 over
 * the alphabetically ordered fields plus AliPayConfig.ValidCode. It then checks the reply text,
 * the stored trade status and the user's balance. The last test checks the query string and
 * signature that ResolvePayUrl builds.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using SpaceBuilder.Pay.Account;
using SpaceBuilder.Pay.AliPay.Config;
using Xunit;

namespace SpaceBuilder.Pay.Tests
{
    /// <summary>
    /// The site as the README starts it (fastcgi-mono-server4 behind nginx, on the addresses of
    /// nginx.conf), ended by process id when the tests are done.
    /// </summary>
    public class SiteFixture : IDisposable
    {
        private readonly List<Process> processes = new List<Process>();
        private readonly string url;

        public SiteFixture()
        {
            // Reading StandIns.Gateway runs StandIns' static initializer, so its Program.Start
            // call has finished before the web processes are launched.
            Assert.NotNull(StandIns.Gateway);
            // The parent of the web directory holds nginx.conf and is the working directory of
            // both processes.
            string root = Path.GetDirectoryName(StandIns.WebDirectory);
            string nginxConfig = File.ReadAllText(Path.Combine(root, "nginx.conf"));
            // Groups[1] is the non-space text between "listen " and the semicolon, taken as the
            // host and port for every request.
            url = "http://" + Regex.Match(nginxConfig, @"listen (\S+);").Groups[1].Value + "/Pay/AliPayNotify.aspx";
            // The FastCGI server listens on the same TCP address that nginx's fastcgi_pass
            // forwards to, serving the web directory at "/".
            Start(root, "fastcgi-mono-server4", "/applications=/:" + StandIns.WebDirectory + " /socket=tcp:" + Regex.Match(nginxConfig, @"fastcgi_pass (\S+);").Groups[1].Value);
            Start(root, "nginx", "-p " + root + " -c nginx.conf");
            // Attempts 0 to 119 that throw WebException sleep 500 ms, about a minute in all. At
            // attempt 120 the filter is false, so the exception escapes and the fixture fails. Any
            // reply that WebClient accepts ends the wait.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    Post(new NameValueCollection());
                    break;
                }
                catch (WebException) when (attempt < 120)
                {
                    Thread.Sleep(500);
                }
            }
        }

        private void Start(string directory, string fileName, string arguments)
        {
            // Each Process is kept so Dispose can end it.
            processes.Add(Process.Start(new ProcessStartInfo(fileName, arguments) { WorkingDirectory = directory, UseShellExecute = false }));
        }

        /// <summary>
        /// Posts the form URL-encoded and decodes the reply body as UTF-8. An unreachable site or
        /// an error status throws WebException.
        /// </summary>
        public string Post(NameValueCollection form)
        {
            using (WebClient client = new WebClient())
                return Encoding.UTF8.GetString(client.UploadValues(url, form));
        }

        public void Dispose()
        {
            // WaitForExit after each Kill makes sure the process has gone before Dispose returns.
            foreach (Process process in processes)
            {
                process.Kill();
                process.WaitForExit();
            }
        }
    }

    /// <summary>
    /// IClassFixture makes xUnit build one SiteFixture before the first test of this class and
    /// dispose it after the last, so all tests share one running site.
    /// </summary>
    public class AliPayTests : IClassFixture<SiteFixture>
    {
        private readonly SiteFixture site;

        public AliPayTests(SiteFixture site)
        {
            this.site = site;
        }

        /// <summary>
        /// Gives the lowercase two-digit hex of each hash byte, 32 characters in all. A byte 0x0A,
        /// for example, becomes "0a".
        /// </summary>
        private static string Md5(string text, string encoding)
        {
            return string.Concat(MD5.Create().ComputeHash(Encoding.GetEncoding(encoding).GetBytes(text)).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// fields lists the posted keys other than sign and sign_type, in alphabetical order,
        /// joined by "&amp;" without escaping, and the key is appended directly. An unsigned notice
        /// sends "0", which can never equal a 32-character digest.
        /// </summary>
        private string Notify(string orderNumber, string notifyID, string tradeStatus, bool signed)
        {
            string fields = "notify_id=" + notifyID + "&out_trade_no=" + orderNumber + "&subject=钱包充值&trade_status=" + tradeStatus;
            return site.Post(new NameValueCollection {
                { "notify_id", notifyID }, { "out_trade_no", orderNumber }, { "subject", "钱包充值" }, { "trade_status", tradeStatus },
                { "sign", signed ? Md5(fields + AliPayConfig.ValidCode, "utf-8") : "0" }, { "sign_type", "MD5" } });
        }

        [Fact]
        public void ConfirmedPaymentNoticeFinishesTheDepositAndCreditsTheUser()
        {
            TradeRecord deposit = StandIns.NewTrade(201, TradeType.Deposit, TradeStatus.WaitBuyerPay, 30);
            // Registering "N201" with the gateway is what lets the site treat a notice carrying
            // that notify_id as confirmed.
            StandIns.Gateway.MarkPaid("N201");

            // WAIT_SYS_PAY_SELLER is expected to finish the deposit and credit the full 30 to
            // RMBMoney.
            Assert.Equal("success", Notify(deposit.OrderNumber, "N201", "WAIT_SYS_PAY_SELLER", true));
            Assert.Equal(TradeStatus.TradeFinished, TradeRecords.GetTradeRecord(deposit.OrderNumber, false, true).TradeStatus);
            Assert.Equal(30, StandIns.Balance(201, "RMBMoney"));
        }

        [Fact]
        public void ConfirmedSendOffNoticeWaitsForTheBuyersConfirmation()
        {
            TradeRecord deposit = StandIns.NewTrade(202, TradeType.Deposit, TradeStatus.WaitBuyerPay, 30);
            StandIns.Gateway.MarkPaid("N202");

            // WAIT_SELLER_SEND_GOODS is expected to move the trade to WaitBueryConfirmGoods rather
            // than finish it.
            Assert.Equal("success", Notify(deposit.OrderNumber, "N202", "WAIT_SELLER_SEND_GOODS", true));
            Assert.Equal(TradeStatus.WaitBueryConfirmGoods, TradeRecords.GetTradeRecord(deposit.OrderNumber, false, true).TradeStatus);
        }

        [Fact]
        public void UnconfirmedOrWronglySignedNoticeChangesNothing()
        {
            TradeRecord deposit = StandIns.NewTrade(203, TradeType.Deposit, TradeStatus.WaitBuyerPay, 30);
            StandIns.Gateway.MarkPaid("N203");

            // The first notice is signed correctly but its notify_id was never registered. The
            // second has a registered id but a bad sign. Each is expected to get an empty reply.
            Assert.Equal("", Notify(deposit.OrderNumber, "N203-unpaid", "WAIT_SYS_PAY_SELLER", true));
            Assert.Equal("", Notify(deposit.OrderNumber, "N203", "WAIT_SYS_PAY_SELLER", false));
            Assert.Equal(TradeStatus.WaitBuyerPay, TradeRecords.GetTradeRecord(deposit.OrderNumber, false, true).TradeStatus);
            Assert.Equal(0, StandIns.Balance(203, "RMBMoney"));
        }

        [Fact]
        public void ResolvePayUrlSignsTheSortedTradeFields()
        {
            TradeRecord record = new TradeRecord(204) { OrderNumber = "P204", TradeType = TradeType.Deposit, PayType = PayType.AliPay,
                Price = 3, Number = 2, Subject = "Wallet & more", Body = "Wallet", SellerPayAccount = "shop@pay.example" };

            string url = TradeRecords.ResolvePayUrl(record);
            // Takes the text between "?" and "&sign=" and splits it on "&" before decoding. The
            // "&" inside "Wallet & more" is still encoded at that point, so that pair stays whole.
            string[] pairs = Regex.Match(url, @"\?(.*)&sign=").Groups[1].Value.Split('&').Select(pair => System.Web.HttpUtility.UrlDecode(pair)).ToArray();
            string fields = string.Join("&", pairs);
            // The pairs must already be in ordinal order.
            Assert.Equal(pairs.OrderBy(pair => pair, StringComparer.Ordinal), pairs);
            Assert.Subset(new HashSet<string>(pairs), new HashSet<string> { "body=Wallet", "out_trade_no=P204", "price=3", "quantity=2",
                "seller_email=shop@pay.example", "subject=Wallet & more" });
            Assert.Contains("Example Community", fields);
            // The signature is the MD5 of the decoded pairs plus "YOUR_ALIPAY_KEY", and sign then
            // sign_type must close the URL.
            Assert.EndsWith("&sign=" + Md5(fields + "YOUR_ALIPAY_KEY", "utf-8") + "&sign_type=MD5", url);

            // Any pay type other than AliPay is expected to give an empty URL.
            record.PayType = PayType.PayPal;
            Assert.Equal("", TradeRecords.ResolvePayUrl(record));
        }
    }
}
