// Stand-in for the bank payment service that evsarelBankPay calls: an HttpListener on
// 127.0.0.1 that serves scanPay, toRefund and findByOrderNumber under
// /report/ReportPayController/, keeping accounts and orders in memory.
// Start: dotnet run --project stubs/PayServer -- <port> <payCode>=<balance> ...
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayServer
{
    public class PayService
    {
        class Order
        {
            public string Account;
            public decimal Amount;
            public int Status; // 0 paid or refunded, 1 failed, 2 payment waiting, 3 refund processing
            public DateTime SettleAt;
            public Order Original; // set on a refund
            public decimal Refunded; // on a payment: what its refunds take back
        }

        const string Prefix = "/report/ReportPayController/";
        readonly Dictionary<string, decimal> accounts;
        readonly Dictionary<string, Order> orders = new Dictionary<string, Order>();
        int lastOrderNo;

        PayService(IDictionary<string, decimal> accounts)
        {
            this.accounts = new Dictionary<string, decimal>(accounts);
        }

        public static void Main(string[] args)
        {
            var accounts = new Dictionary<string, decimal>();
            for (int i = 1; i < args.Length; i++)
            {
                string[] pair = args[i].Split('=');
                accounts[pair[0]] = decimal.Parse(pair[1], CultureInfo.InvariantCulture);
            }
            int port = int.Parse(args[0]);
            Start(port, accounts);
            Console.WriteLine("Pay service stand-in listening on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        // Starts serving on http://127.0.0.1:<port>/ in the background with the given accounts
        // (payment code to balance) and returns.
        public static void Start(int port, IDictionary<string, decimal> accounts)
        {
            PayService server = new PayService(accounts);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Thread thread = new Thread(() =>
            {
                while (true)
                    server.Serve(listener.GetContext());
            });
            thread.IsBackground = true;
            thread.Start();
        }

        void Serve(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            JObject reply = null;
            if (path.StartsWith(Prefix))
            {
                try
                {
                    JObject request;
                    using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        request = JsonConvert.DeserializeObject(reader.ReadToEnd()) as JObject ?? new JObject();
                    switch (path.Substring(Prefix.Length))
                    {
                        case "scanPay": reply = ScanPay((string)request["authCode"], (string)request["transAccount"]); break;
                        case "toRefund": reply = ToRefund((string)request["originalOrderNum"], (string)request["transAccount"]); break;
                        case "findByOrderNumber": reply = Find((string)request["payOrderNo"]); break;
                    }
                }
                catch (Exception ex)
                {
                    reply = Error(400, "bad request: " + ex.Message);
                }
            }
            if (reply == null)
                context.Response.StatusCode = 404;
            else
            {
                byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
                context.Response.ContentType = "application/json;charset=UTF-8";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            context.Response.Close();
        }

        JObject ScanPay(string authCode, string transAccount)
        {
            decimal amount;
            if (authCode == null || !accounts.ContainsKey(authCode))
                return Error(400, "unknown payment code");
            if (!TryAmount(transAccount, out amount))
                return Error(400, "amount must be a positive number");
            Order order = new Order { Account = authCode, Amount = amount };
            if (accounts[authCode] < amount)
                order.Status = 1;
            else if (amount > 1000.00m)
            {
                order.Status = 2;
                order.SettleAt = DateTime.Now.AddSeconds(2);
            }
            else
                accounts[authCode] -= amount;
            return Created(order);
        }

        JObject ToRefund(string originalOrderNum, string transAccount)
        {
            decimal amount;
            Order original = Look(originalOrderNum);
            if (original == null || original.Original != null || original.Status != 0)
                return Error(400, "no paid payment order " + originalOrderNum);
            if (!TryAmount(transAccount, out amount) || amount > original.Amount - original.Refunded)
                return Error(400, "refund amount must be positive and no more than what is not yet refunded");
            original.Refunded += amount;
            return Created(new Order { Account = original.Account, Amount = amount, Status = 3, SettleAt = DateTime.Now.AddSeconds(1), Original = original });
        }

        JObject Find(string payOrderNo)
        {
            Order order = Look(payOrderNo);
            if (order == null)
                return Error(404, "unknown order " + payOrderNo);
            return new JObject { { "code", 200 }, { "data", new JObject { { "orderStatus", order.Status } } } };
        }

        // Finds an order and settles it first when its time has come.
        Order Look(string orderNo)
        {
            Order order;
            if (orderNo == null || !orders.TryGetValue(orderNo, out order))
                return null;
            if ((order.Status == 2 || order.Status == 3) && DateTime.Now >= order.SettleAt)
            {
                if (order.Status == 3)
                {
                    accounts[order.Account] += order.Amount;
                    order.Status = 0;
                }
                else if (accounts[order.Account] >= order.Amount)
                {
                    accounts[order.Account] -= order.Amount;
                    order.Status = 0;
                }
                else
                    order.Status = 1;
            }
            return order;
        }

        JObject Created(Order order)
        {
            string trpOrderId = "TRP" + DateTime.Now.ToString("yyyyMMdd") + (++lastOrderNo).ToString("D8");
            orders.Add(trpOrderId, order);
            return new JObject { { "code", 200 }, { "data", new JObject { { "trpOrderId", trpOrderId }, { "orderStatus", order.Status } } } };
        }

        static bool TryAmount(string text, out decimal amount)
        {
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out amount) && amount > 0;
        }

        static JObject Error(int code, string message)
        {
            return new JObject { { "code", code }, { "message", message } };
        }
    }
}
