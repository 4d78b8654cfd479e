/*
 * Tests evsarelBankPay against the PayServer service, which is started once in-process on a free
 * loopback port with four funded accounts, and checks the pay ID and MAC string against this
 * machine. Pay, Refund and Check wrap BankMis_Call and BankMis_Check and return code, order status
 * and message as one tuple, so a test asserts them together. Pay and Refund set serverAddress
 * first, but Check does not and uses whatever was set last. Each test that moves money uses an
 * account of its own, so balances left by one test do not change another.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using EVMETOR;
using PayServer;
using Xunit;

// serverAddress is one static shared by every caller, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class BankPayTests
{
    // The pay service stand-in, started once in-process; each test uses accounts of its own.
    static readonly string Server = StartServer();

    static string StartServer()
    {
        int port = FreePort();
        // 100002 holds enough for a payment over 1000, and 100003 holds too little for 12.50.
        PayService.Start(port, new Dictionary<string, decimal>
        {
            { "100001", 100.00m }, { "100002", 5000.00m }, { "100003", 1.00m }, { "100004", 100.00m },
        });
        return "http://127.0.0.1:" + port;
    }

    /// <summary>
    /// Binding port 0 lets the OS choose an unused port; the probe is stopped before returning, so
    /// the number is free but not held.
    /// </summary>
    static int FreePort()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    static (int, string, string) Pay(string authCode, string amount)
    {
        evsarelBankPay.serverAddress = Server;
        // On success the message out value carries the order ID, which the tests pass on to Check
        // and Refund.
        int ret = evsarelBankPay.BankMis_Call(1, authCode, "", amount, "", out string orderStatus, out string message);
        return (ret, orderStatus, message);
    }

    static (int, string, string) Refund(string orderId, string amount)
    {
        evsarelBankPay.serverAddress = Server;
        int ret = evsarelBankPay.BankMis_Call(2, "", "", amount, orderId, out string orderStatus, out string message);
        return (ret, orderStatus, message);
    }

    static (int, string, string) Check(string orderId)
    {
        // serverAddress is not set here, so a test calling Check alone has to set it itself.
        int ret = evsarelBankPay.BankMis_Check(orderId, out string orderStatus, out string message);
        return (ret, orderStatus, message);
    }

    [Fact]
    public void GetPayId_IsNowToTheMillisecond()
    {
        string payId = evsarelBankPay.GetPayId();
        Assert.Matches("^[0-9]{17}$", payId);
        // The ID parses as a local timestamp to the millisecond and must lie within five seconds
        // before now.
        DateTime at = DateTime.ParseExact(payId, "yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
        Assert.InRange((DateTime.Now - at).TotalSeconds, 0, 5);
    }

    [Fact]
    public void GetMacAddressByNetBios_GivesEveryAdapterOfThisMachine()
    {
        string mac = evsarelBankPay.GetMacAddressByNetBios();
        Assert.StartsWith("JALVINO7", mac);
        // Each interface with a 6-byte address that is not loopback (flag 0x8), in any order.
        var addresses = Directory.GetDirectories("/sys/class/net")
            .Where(dir => File.ReadAllText(Path.Combine(dir, "addr_len")).Trim() == "6"
                && (Convert.ToInt32(File.ReadAllText(Path.Combine(dir, "flags")).Trim(), 16) & 8) == 0)
            .Select(dir => File.ReadAllText(Path.Combine(dir, "address")).Trim().Replace(":", "").ToUpperInvariant());
        // Substring(8) drops the fixed prefix, and each address in the rest is upper-case hex
        // without colons, separated by ':'; both sides are sorted, so adapter order does not
        // matter.
        Assert.Equal(addresses.OrderBy(a => a), mac.Substring(8).Split(':').OrderBy(a => a));
    }

    [Fact]
    public void BankMis_Call_RejectsAnEmptyAmountBeforeSending()
    {
        // An empty amount gives return code 1 and status 03, where a failure reported by the
        // server gives 0.
        Assert.Equal((1, "03", "商户配置信息错误"), Pay("100001", ""));
    }

    [Fact]
    public void BankMis_Check_ReportsANetworkFailure()
    {
        // A port that was just freed has no listener, so the connection fails.
        evsarelBankPay.serverAddress = "http://127.0.0.1:" + FreePort();
        var (ret, orderStatus, message) = Check("X");
        Assert.Equal((1, "03"), (ret, orderStatus));
        Assert.StartsWith("网络异常:", message);
    }

    [Fact]
    public void Pay_PaidAtOnce_ThenCheckSaysPaid()
    {
        var (ret, orderStatus, orderId) = Pay("100001", "12.50");
        // 02 means paid. 12.50 is under 1000 and within the balance, so the server settles at
        // once.
        Assert.Equal((0, "02"), (ret, orderStatus));
        Assert.StartsWith("TRP", orderId);
        Assert.Equal((0, "02", "支付成功"), Check(orderId));
    }

    [Fact]
    public void Pay_OverOneThousand_IsPolledUntilPaid()
    {
        // Above 1000 the server first reports the order as waiting and settles it about two
        // seconds later, so 02 here needs BankMis_Call to keep querying.
        var (ret, orderStatus, _) = Pay("100002", "1200.00");
        Assert.Equal((0, "02"), (ret, orderStatus));
    }

    [Fact]
    public void Pay_BalanceTooLow_FailsAndCheckSaysFailed()
    {
        var (ret, orderStatus, orderId) = Pay("100003", "12.50");
        // 12.50 exceeds the 1.00 balance, so the server fails the order, yet the return code stays
        // 0.
        Assert.Equal((0, "03"), (ret, orderStatus));
        Assert.Equal((0, "03", "支付失败"), Check(orderId));
    }

    [Fact]
    public void Pay_UnknownPaymentCode_GivesTheServersMessage()
    {
        // When the server replies with an error, its message comes back unchanged with status 03.
        Assert.Equal((0, "03", "unknown payment code"), Pay("999999", "12.50"));
    }

    [Fact]
    public void Refund_OfAPaidOrder_IsPolledUntilRefunded()
    {
        var (_, _, orderId) = Pay("100004", "30.00");
        // The server first reports the refund as processing, so 02 here needs the call to follow
        // it until it settles.
        Assert.Equal((0, "02", "退款成功"), Refund(orderId, "30.00"));
    }

    [Fact]
    public void Refund_OfAnUnknownOrder_GivesTheServersMessage()
    {
        Assert.Equal((0, "03", "no paid payment order NOPE"), Refund("NOPE", "1.00"));
    }

    [Fact]
    public void Check_OfAnUnknownOrder_GivesTheServersMessage()
    {
        evsarelBankPay.serverAddress = Server;
        // Unlike Pay and Refund, Check puts a fixed label before the server's message.
        Assert.Equal((0, "03", "查询异常:unknown order NOPE"), Check("NOPE"));
    }
}
