// The library's example start: example <serverAddress> pay|refund|check|mac|payid ...
using System;
using EVMETOR;

// args[0] is the server address and args[1] picks the action; an action not listed falls through
// to the print with ret 0 and empty status and message.
evsarelBankPay.serverAddress = args[0];
string orderStatus = "", message = "";
int ret = 0;
switch (args[1])
{
    case "pay":
        // A payment is kind 1, with the payment code in args[2] and the amount in args[3].
        ret = evsarelBankPay.BankMis_Call(1, args[2], "", args[3], "", out orderStatus, out message);
        break;
    case "refund":
        // A refund is kind 2 and takes the original order number from args[2] as the fifth
        // argument.
        ret = evsarelBankPay.BankMis_Call(2, "", "", args[3], args[2], out orderStatus, out message);
        break;
    case "check":
        ret = evsarelBankPay.BankMis_Check(args[2], out orderStatus, out message);
        break;
    case "mac":
        Console.WriteLine(evsarelBankPay.GetMacAddressByNetBios());
        return;
    case "payid":
        Console.WriteLine(evsarelBankPay.GetPayId());
        return;
}
Console.WriteLine(ret + " " + orderStatus + " " + message);
