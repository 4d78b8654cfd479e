/*
 * Sends scan-to-pay and refund requests to a payment server as JSON POSTs and reports each outcome
 * as a two-digit status ("02" success, "03" failure or not final) plus a message. BankMis_Call
 * builds and posts the transaction. When the server says the order is still in progress, it polls
 * through scanPay_CheckII until a final state or its time or retry limit. BankMis_Check is a
 * single status query that callers repeat themselves. Every request path first sets the
 * process-wide certificate callback to CheckValidationResult. GetMacAddressByNetBios reads adapter
 * hardware addresses through the native Netbios API, and GetPayId supplies a time-based external
 * payment number.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace EVMETOR
{
    public class evsarelBankPay
    {
        /// <summary>
        /// Base URL that every endpoint path is appended to. It is public and static, so changing
        /// it redirects every later request in the process.
        /// </summary>
        public static string serverAddress = "https://www.payservice.example";

        /// <summary>
        /// Accepts a server certificate only when the TLS stack reported no policy errors.
        /// Returning false makes the request fail with a WebException, which each caller turns into
        /// its network-error result.
        /// </summary>
        private static bool CheckValidationResult(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            return errors == System.Net.Security.SslPolicyErrors.None;
        }

        #region NetBios判断mac地址编码
        #region enum
        /// <summary>
        /// Sequential managed mirror of a native adapter-address record. Field order and types must
        /// match the native layout, because the marshaler copies fields in declaration order.
        /// PhysicalAddressLength tells how many of the eight PhysicalAddress bytes are meaningful.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public class IP_Adapter_Addresses
        {
            public uint Length;
            public uint IfIndex;
            public IntPtr Next;
            public IntPtr AdapterName;
            public IntPtr FirstUnicastAddress;
            public IntPtr FirstAnycastAddress;
            public IntPtr FirstMulticastAddress;
            public IntPtr FirstDnsServerAddress;
            public IntPtr DnsSuffix;
            public IntPtr Description;
            public IntPtr FriendlyName;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] PhysicalAddress;
            public uint PhysicalAddressLength;
            public uint flags;
            public uint Mtu;
            public uint IfType;
            public uint OperStatus;
            public uint Ipv6IfIndex;
            public uint ZoneIndices;
            public IntPtr FirstPrefix;
        }

        /// <summary>
        /// NCBNAMSZ, MAX_LANA and NUM_NAMEBUF also fix the sizes of the marshaled arrays below, so
        /// changing them changes the byte sizes of the structures handed to native code.
        /// </summary>
        public enum NCBCONST
        {
            NCBNAMSZ = 16,		/* absolute length of a net name         */
            MAX_LANA = 254,		/* lana's in range 0 to MAX_LANA inclusive	*/
            NCBENUM = 0x37,	/* NCB ENUMERATE LANA NUMBERS				  */
            NRC_GOODRET = 0x00,		/* good return					*/
            NCBRESET = 0x32,		/* NCB RESET	*/
            NCBASTAT = 0x33,		/* NCB ADAPTER STATUS					*/
            NUM_NAMEBUF = 30,
        }
        #endregion

        #region structure and class
        /// <summary>
        /// Control block passed by reference to Netbios. The caller puts a command and LANA number
        /// in it, and points ncb_buffer at unmanaged memory it owns, with ncb_length holding that
        /// memory's size in bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct NCB
        {
            public byte ncb_command;

            public byte ncb_retcode;

            public byte ncb_lsn;

            public byte ncb_num;

            public IntPtr ncb_buffer;

            public ushort ncb_length;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = (int)NCBCONST.NCBNAMSZ)]
            public byte[] ncb_callname;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = (int)NCBCONST.NCBNAMSZ)]
            public byte[] ncb_name;

            public byte ncb_rto;

            public byte ncb_sto;

            public IntPtr ncb_post;

            public byte ncb_lana_num;

            public byte ncb_cmd_cplt;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public byte[] ncb_reserve;

            public IntPtr ncb_event;
        }

        /// <summary>
        /// Only adapter_address, the six hardware-address bytes, is read by this code. The
        /// remaining fields keep the layout aligned with the status block that NCBASTAT writes, so
        /// none can be removed or reordered.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ADAPTER_STATUS
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] adapter_address;

            public byte rev_major;

            public byte reserved0;

            public byte adapter_type;

            public byte rev_minor;

            public ushort duration;

            public ushort frmr_recv;

            public ushort frmr_xmit;

            public ushort iframe_recv_err;

            public ushort xmit_aborts;

            public uint xmit_success;

            public uint recv_success;

            public ushort iframe_xmit_err;

            public ushort recv_buff_unavail;

            public ushort t1_timeouts;

            public ushort ti_timeouts;

            public uint reserved1;

            public ushort free_ncbs;

            public ushort max_cfg_ncbs;

            public ushort max_ncbs;

            public ushort xmit_buf_unavail;

            public ushort max_dgram_size;

            public ushort pending_sess;

            public ushort max_cfg_sess;

            public ushort max_sess;

            public ushort max_sess_pkt_size;

            public ushort name_count;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NAME_BUFFER
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = (int)NCBCONST.NCBNAMSZ)]
            public byte[] name;

            public byte name_num;

            public byte name_flags;
        }

        /// <summary>
        /// GetMacAddressByNetBios fills only adapt from the native buffer. NameBuff is never
        /// populated and stays null.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        public struct ASTAT
        {
            public ADAPTER_STATUS adapt;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = (int)NCBCONST.NUM_NAMEBUF)]
            public NAME_BUFFER[] NameBuff;
        }

        /// <summary>
        /// After NCBENUM, length holds how many leading entries of lana are valid LANA numbers. The
        /// loop in GetMacAddressByNetBios reads only those entries.
        /// </summary>
        public struct LANA_ENUM
        {
            public byte length;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = (int)NCBCONST.MAX_LANA)]
            public byte[] lana;
        }

        public class Win32API
        {
            /// <summary>
            /// Returns the native return code, which every caller compares against NRC_GOODRET.
            /// </summary>
            [DllImport("NETAPI32.DLL", EntryPoint = "Netbios")]
            public static extern char Netbios(ref NCB ncb);
        }

        #endregion
        #endregion

        #region 查询支付状态方法
        /// <summary>
        /// Posts {payOrderNo, queryFlag} to the order-lookup endpoint. On any successful HTTP
        /// response it returns true with the raw, unparsed body in strResult. On a WebException it
        /// returns false with the exception message. Only WebException is caught, so any other
        /// exception passes through finally to the caller. BankMis_Call parses the body itself.
        /// </summary>
        private static bool scanPay_CheckII(string orderno, out string strResult)
        {
            string Url = serverAddress + "/report/ReportPayController/findByOrderNumber";

            //转换输入参数的编码类型，获取bytep[]数组
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            bool bFlag = false;
            JObject cmdMessage = new JObject();
            cmdMessage.Add("payOrderNo", orderno);
            cmdMessage.Add("queryFlag", "2");
            string jsonText = JsonConvert.SerializeObject(cmdMessage);
            byte[] data = encoding.GetBytes(jsonText);

            // 在以下使用这个类来使用.NET框架中的Http协议

            //向服务器提交请求
            HttpWebRequest HttpWReq = (HttpWebRequest)WebRequest.Create(Url);
            //获得具体的响应数据
            HttpWebResponse HttpWResp = null;

            //设置请求方式POST GET
            HttpWReq.Method = "POST";
            HttpWReq.ContentType = "application/json;charset=UTF-8";
            // ContentLength is the UTF-8 byte count, not the string length. The two differ when
            // the order number contains non-ASCII characters, and the stream write must match it
            // exactly.
            HttpWReq.ContentLength = data.Length;
            HttpWReq.UserAgent = "Mozilla/5.0 (Windows NT 6.3; rv:36.0) Gecko/20100101 Firefox/36.04";
            HttpWReq.ProtocolVersion = HttpVersion.Version10;//设置的是HTTP协议的版本
            // Clearing the proxy makes the request connect directly, ignoring any system proxy
            // settings.
            HttpWReq.Proxy = null;
            // This callback is global to the process and affects every HttpWebRequest, not just
            // this one. Each request method assigns it again before sending.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(CheckValidationResult);

            try
            {
                //添加数据，请求数据传给服务器
                Stream PostDataStream = HttpWReq.GetRequestStream();
                PostDataStream.Write(data, 0, data.Length);
                PostDataStream.Close();
                // GetResponse throws WebException for error status codes as well as connection
                // failures, so a 4xx or 5xx reply also lands in the catch block.
                HttpWResp = (HttpWebResponse)HttpWReq.GetResponse();
                //创建一个Stream（流）对象，通过GetResponseStream从远程资源读取数据
                StreamReader sr = new StreamReader(HttpWResp.GetResponseStream(), Encoding.UTF8);
                //***返回数据的具体内容***
                strResult = sr.ReadToEnd();
                bFlag = true;
            }
            catch (WebException ex)
            {
                //错误回应
                HttpWResp = (HttpWebResponse)ex.Response;
                strResult = ex.Message;
                bFlag = false;
            }
            finally
            {
                // Closing the response returns the connection. Abort then tears down the request
                // in both the success and failure paths.
                if (HttpWResp != null)
                {
                    HttpWResp.Close();
                }
                //取消连接
                HttpWReq.Abort();
            }
            return bFlag;
        }
        #endregion
        //获取mac地址编码
        public static string GetMacAddressByNetBios()
        {
            // Builds a fixed prefix followed by the colon-joined hex hardware addresses of the
            // NetBIOS adapters. A failed enumeration or reset returns an empty string with no
            // prefix. A swallowed exception returns the prefix alone.
            string result = "";
            try
            {
                string macAddress = "";
                NCB Ncb = new NCB();
                // NCBENUM fills the buffer with the count of LANA numbers followed by the numbers.
                Ncb.ncb_command = (byte)NCBCONST.NCBENUM;

                // LANA_ENUM marshals to 1 length byte plus 254 inline LANA bytes, so this buffer
                // is 255 bytes.
                int bufferSize = Marshal.SizeOf(typeof(LANA_ENUM));

                Ncb.ncb_buffer = Marshal.AllocHGlobal(bufferSize);
                Ncb.ncb_length = (ushort)bufferSize;
                char uRet = Win32API.Netbios(ref Ncb);

                // The structure is copied out before the unmanaged buffer is freed, because the
                // buffer cannot be read after FreeHGlobal. The copy happens even when the call
                // failed; uRet is checked only afterwards.
                LANA_ENUM lenum = (LANA_ENUM)Marshal.PtrToStructure(Ncb.ncb_buffer, typeof(LANA_ENUM));
                Marshal.FreeHGlobal(Ncb.ncb_buffer);

                if (uRet != (char)NCBCONST.NRC_GOODRET)
                {
                    // This and the reset-failure return below skip the prefix appended at the end
                    // of the method.
                    return "";
                }

                // Each LANA number is visited in the order NCBENUM listed it. The same NCB value
                // is reused, so fields set in one iteration carry into the next unless
                // overwritten.
                for (int i = 0; i < lenum.length; i++)
                {

                    // Each LANA is reset before its status query, and one failed reset aborts the
                    // whole lookup.
                    Ncb.ncb_command = (byte)NCBCONST.NCBRESET;
                    Ncb.ncb_lana_num = lenum.lana[i];

                    uRet = Win32API.Netbios(ref Ncb);
                    if (uRet != (char)NCBCONST.NRC_GOODRET)
                    {
                        return "";
                    }

                    // NCBASTAT is the adapter status query.
                    Ncb.ncb_command = (byte)NCBCONST.NCBASTAT;
                    Ncb.ncb_lana_num = lenum.lana[i];
                    // The call-name array is created only once. Later iterations reuse it with
                    // only its first byte rewritten, and the remaining bytes stay zero.
                    if (Ncb.ncb_callname == null)
                        Ncb.ncb_callname = new byte[(int)NCBCONST.NCBNAMSZ];
                    Ncb.ncb_callname[0] = 42;

                    // ADAPTER_STATUS marshals to 60 bytes and NAME_BUFFER to 16 + 1 + 1 = 18, so
                    // this is 60 + 18 × 30 = 600 bytes. That fits the ushort ncb_length and leaves
                    // room for the name table after the status block.
                    bufferSize = Marshal.SizeOf(typeof(ADAPTER_STATUS)) + Marshal.SizeOf(typeof(NAME_BUFFER)) * ((int)NCBCONST.NUM_NAMEBUF);

                    Ncb.ncb_buffer = Marshal.AllocHGlobal(bufferSize);
                    Ncb.ncb_length = (ushort)bufferSize;
                    uRet = Win32API.Netbios(ref Ncb);

                    ASTAT adapter = new ASTAT();
                    // Only the leading ADAPTER_STATUS block is read from the buffer. The name
                    // table that follows it is ignored.
                    adapter.adapt = (ADAPTER_STATUS)Marshal.PtrToStructure(Ncb.ncb_buffer, typeof(ADAPTER_STATUS));
                    Marshal.FreeHGlobal(Ncb.ncb_buffer);
                    // A failed status query skips just this adapter and the loop continues with
                    // the next LANA.
                    if (uRet == (char)NCBCONST.NRC_GOODRET)
                    {
                        // The separator depends on the loop index rather than on earlier output.
                        // If the first LANA's query fails, the result therefore begins with ':'.
                        if (i > 0)
                            macAddress += ":";

                        // "{0,2:X}" writes each byte as uppercase hex right-aligned in two
                        // characters, padded with a space. For example, 0x0A becomes " A" and 0x1A
                        // becomes "1A".
                        macAddress += string.Format("{0,2:X}{1,2:X}{2,2:X}{3,2:X}{4,2:X}{5,2:X}",
                            adapter.adapt.adapter_address[0],
                            adapter.adapt.adapter_address[1],
                            adapter.adapt.adapter_address[2],
                            adapter.adapt.adapter_address[3],
                            adapter.adapt.adapter_address[4],
                            adapter.adapt.adapter_address[5]);
                    }

                }
                // Turns the padding spaces into zeros. For example, bytes 00 1A 2B 3C 4D 5E format
                // as " 01A2B3C4D5E" and become "001A2B3C4D5E".
                result = macAddress.Replace(' ', '0');
            }
            catch
            { }
            // Reached after a full loop or after any exception, so this path always carries the
            // prefix.
            return "JALVINO7" + result;
        }

        //生成全局唯一的支付标识
        public static string GetPayId()
        {
            //设计唯一支付标识PayId
            string payId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            // Yields 17 digits of local date and time down to milliseconds. Two calls within the
            // same millisecond return the same value, so uniqueness holds only across calls at
            // least a millisecond apart.
            return payId;
        }
        //仅用于查询交易状态，调用时间间隔为1-3秒
        //输出参数：orderStatus为订单支付状态（02 支付成功 03 支付失败或支付中）     | message为订单查询状态描述信息
        //返回参数：错误代码         | 0为成功，非0为失败      |  1查询异常
        public static int BankMis_Check(string orderno, out string orderStatus, out string message)
        {
            // Makes one status query. A reply with code 200 maps orderStatus 0 to "02" and
            // everything else to "03", with a message telling failure (1) apart from still pending
            // (any other value). A non-200 code gives "03" with the server's message. Only a
            // WebException returns 1. Parse errors and missing JSON fields are not caught and
            // propagate to the caller.
            System.Text.UTF8Encoding encoding;
            string Url = serverAddress+"/report/ReportPayController/findByOrderNumber";
            //转换输入参数的编码类型，获取bytep[]数组
            encoding = new System.Text.UTF8Encoding();
            int iRes = 0;
            string strResult = null;
            // The out values are set before the request so that every return path assigns them.
            orderStatus = "";
            message = "";

            //拼接请求参数
            JObject cmdMessage = new JObject();
            cmdMessage.Add("payOrderNo", orderno);
            cmdMessage.Add("queryFlag", "2");
            string jsonText = JsonConvert.SerializeObject(cmdMessage);
            byte[] data = encoding.GetBytes(jsonText);

            // 在以下使用这个类来使用.NET框架中的Http协议

            //向服务器提交请求
            HttpWebRequest HttpWReq = (HttpWebRequest)WebRequest.Create(Url);
            //获得具体的响应数据
            HttpWebResponse HttpWResp = null;

            //设置请求方式POST GET
            HttpWReq.Method = "POST";
            HttpWReq.ContentType = "application/json;charset=UTF-8";
            HttpWReq.ContentLength = data.Length;
            HttpWReq.UserAgent = "Mozilla/5.0 (Windows NT 6.3; rv:36.0) Gecko/20100101 Firefox/36.04";
            HttpWReq.ProtocolVersion = HttpVersion.Version10;//设置的是HTTP协议的版本
            HttpWReq.Proxy = null;
            System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(CheckValidationResult);

            try
            {
                //添加数据，请求数据传给服务器
                Stream PostDataStream = HttpWReq.GetRequestStream();
                PostDataStream.Write(data, 0, data.Length);
                PostDataStream.Close();
                HttpWResp = (HttpWebResponse)HttpWReq.GetResponse();
                //创建一个Stream（流）对象，通过GetResponseStream从远程资源读取数据
                StreamReader sr = new StreamReader(HttpWResp.GetResponseStream(), Encoding.UTF8);
                //***返回数据的具体内容***
                strResult = sr.ReadToEnd();

                int responseCode;
                JObject jsonRetMessage = null;
                JObject jsonRetDataMessage = null;

                //返回的json串数据
                jsonRetMessage = (JObject)JsonConvert.DeserializeObject(strResult);
                // int.Parse throws if "code" is missing or not an integer, and that exception
                // escapes this method.
                responseCode = int.Parse(jsonRetMessage["code"].ToString());
                if (responseCode == 200)
                {
                    // "data" is turned back into text and parsed again. This works whether the
                    // server sends it as a nested object or as a string containing JSON.
                    jsonRetDataMessage = (JObject)JsonConvert.DeserializeObject(jsonRetMessage["data"].ToString());
                    int scanPayState = int.Parse(jsonRetDataMessage["orderStatus"].ToString());
                    // Only 0 and 1 are final states. Every other value is reported as still
                    // paying, and the caller is expected to ask again.
                    if (scanPayState == 0)
                    {
                        message = "支付成功";
                        orderStatus = "02";
                        iRes = 0;
                    }
                    else if (scanPayState == 1)
                    {
                        message = "支付失败";
                        orderStatus = "03";
                        iRes = 0;
                    }
                    else
                    {
                        message = "订单支付中";
                        orderStatus = "03";
                        iRes = 0;
                    }
                }
                else
                {
                    // A server-side error still returns 0, so callers must look at orderStatus and
                    // message, not only the return code.
                    message = "查询异常:" + jsonRetMessage["message"].ToString();
                    orderStatus = "03";
                    iRes = 0;
                }
            }
            catch (WebException ex)
            {
                //错误回应
                HttpWResp = (HttpWebResponse)ex.Response;
                strResult = ex.Message;
                message = "网络异常:" + ex.Message;
                orderStatus = "03";
                // This is the only path that returns a nonzero code.
                iRes = 1;
            }
            finally
            {
                if (HttpWResp != null)
                {
                    HttpWResp.Close();
                }
                //取消连接
                HttpWReq.Abort();
            }
            return iRes;
        }
        //通过银行mis接口进行交易服务(消费、退货)
        //输入参数：transType(1 消费，2 退货)   | authcode 支付授权码正扫 | operatorNo 操作员号 | transAmount 交易金额
        //| szOrderID 原订单号(退款时关联唯一订单号)
        //输出参数：orderStatus为订单支付状态（02 支付成功 03 支付失败）     | message为订单支付时返回唯一支付标识OrderID
        //返回参数：错误代码         | 0为成功                  
        public static int BankMis_Call(int transType, string authcode, string operatorNo, string transAmount, string szOrderID,
            out string orderStatus, out string message)
        {
            // transType 1 sends a scan payment and 2 a refund. Each reply is parsed, and an
            // in-progress result is polled through scanPay_CheckII. Pre-checks and network
            // failures return 1. Every parsed outcome returns 0, so success is signalled only by
            // orderStatus "02". JSON and parse exceptions are not caught.
            System.Text.UTF8Encoding encoding;
            string Url = null;
            //转换输入参数的编码类型，获取bytep[]数组
            encoding = new System.Text.UTF8Encoding();

            string responseString = null;
            string responseStringII = null;

            string sMac = GetMacAddressByNetBios();
            #region 必要的验证信息
            // authcode is required even for refunds. The amount check compares exact strings, so
            // "0.00" and "" are rejected while "0", "0.0" and null pass.
            if (authcode == null || transAmount == "0.00" || transAmount == "")
            {
                message = "商户配置信息错误";
                orderStatus = "03";
                return 1;
            }
            #endregion

            #region 拼接json串
            //支付参数，拼接json串
            JObject para = new JObject();
            para.Add("merchNo", "MERCH_NO_PLACEHOLDER");//机构账号
            para.Add("storeId", 2068);//门店ID
            para.Add("termSn", "TESTDLL666888");//机器设备号
            para.Add("termNo", "TESTDLL666888");//机器设备号
            para.Add("userId", 700);//店员账号
            para.Add("transAccount", transAmount);//订单金额
            // A new payment number is generated for every call, so resending the same transaction
            // gets a different external number.
            para.Add("machinePayNumber", GetPayId());//外部支付编号
            // Any transType other than 1 or 2 leaves Url null. WebRequest.Create then throws, and
            // this method does not catch it.
            if (transType == 1)
            {
                Url = serverAddress+"/report/ReportPayController/scanPay";
                para.Add("authCode",authcode);//扫码付款---条形码
            }
            else if (transType == 2)
            {
                Url = serverAddress + "/report/ReportPayController/toRefund";
                para.Add("originalOrderNum", szOrderID);//原订单编号--退款时用
            }
            string jsonText = JsonConvert.SerializeObject(para);
            byte[] data = encoding.GetBytes(jsonText);
            #endregion

            #region 向服务器提交请求
            //向服务器提交请求
            HttpWebRequest HttpWReq = (HttpWebRequest)WebRequest.Create(Url);
            //获得具体的响应数据
            HttpWebResponse HttpWResp = null;

            //设置请求方式POST GET
            HttpWReq.Method = "POST";
            HttpWReq.ContentType = "application/json;charset=UTF-8";
            HttpWReq.ContentLength = data.Length;
            HttpWReq.UserAgent = "Mozilla/5.0 (Windows NT 6.3; rv:36.0) Gecko/20100101 Firefox/36.04";
            HttpWReq.ProtocolVersion = HttpVersion.Version10;//设置的是HTTP协议的版本
            HttpWReq.Proxy = null;
            System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(CheckValidationResult);

            // The return inside catch still runs finally, so an error response is closed before
            // the method returns 1.
            try
            {
                //添加数据，请求数据传给服务器
                Stream PostDataStream = HttpWReq.GetRequestStream();
                PostDataStream.Write(data, 0, data.Length);
                PostDataStream.Close();
                HttpWResp = (HttpWebResponse)HttpWReq.GetResponse();
                //创建一个Stream（流）对象，通过GetResponseStream从远程资源读取数据
                StreamReader sr = new StreamReader(HttpWResp.GetResponseStream(), Encoding.UTF8);
                //***返回数据的具体内容***
                responseString = sr.ReadToEnd();
            }
            catch (WebException ex)
            {
                //错误回应
                HttpWResp = (HttpWebResponse)ex.Response;
                message = ex.Message;
                orderStatus = "03";
                return 1;
            }
            finally
            {
                if (HttpWResp != null)
                {
                    HttpWResp.Close();
                }
                //取消连接
                HttpWReq.Abort();
            }
            #endregion

            #region 解析交易返回数据
            //返回结果
            JObject jsonRetMessage = null;
            JObject jsonRetDataMessage = null;
            string trpOrderId = null;
            //解析json数据
            switch (transType)
            {
                case 1://扫码枪支付接口
                    jsonRetMessage = (JObject)JsonConvert.DeserializeObject(responseString);
                    int responseCode = int.Parse(jsonRetMessage["code"].ToString());
                    // On code 200 the data block decides the outcome. Any other code ends as "03"
                    // with the server's message.
                    if (responseCode == 200)
                    {
                        jsonRetDataMessage = (JObject)JsonConvert.DeserializeObject(jsonRetMessage["data"].ToString());
                        int scanPayState = int.Parse(jsonRetDataMessage["orderStatus"].ToString());
                        if (scanPayState == 0)//成功
                        {
                            // On a final state, message carries the server's order id instead of a
                            // text description.
                            message = jsonRetDataMessage["trpOrderId"].ToString();
                            orderStatus = "02";
                            return 0;
                        }
                        else if (scanPayState == 1)//失败
                        {
                            message = jsonRetDataMessage["trpOrderId"].ToString();
                            orderStatus = "03";
                            return 0;
                        }
                        else//支付中
                        {
                            // Polling checks elapsed time before each query and sleeps 3 s after
                            // it. Queries therefore run near 0, 3, 6 and 9 s, and the check at
                            // about 12 s exits, giving at most four queries, fewer if requests are
                            // slow. A failed query or a still-pending state just waits and
                            // retries.
                            trpOrderId = jsonRetDataMessage["trpOrderId"].ToString();
                            DateTime cur_time = DateTime.Now;
                            while (true)
                            {
                                TimeSpan ts = DateTime.Now - cur_time;
                                if (ts.TotalSeconds > 10)//交易超时则退出                                                   
                                    break;
                                jsonRetMessage = null;
                                jsonRetDataMessage = null;
                                responseStringII = null;
                                if (scanPay_CheckII(trpOrderId, out responseStringII))
                                {

                                    jsonRetMessage = (JObject)JsonConvert.DeserializeObject(responseStringII);
                                    responseCode = int.Parse(jsonRetMessage["code"].ToString());
                                    if (responseCode == 200)
                                    {
                                        jsonRetDataMessage = (JObject)JsonConvert.DeserializeObject(jsonRetMessage["data"].ToString());
                                        scanPayState = int.Parse(jsonRetDataMessage["orderStatus"].ToString());
                                        if (scanPayState == 0)
                                        {
                                            message = trpOrderId;
                                            orderStatus = "02";
                                            return 0;
                                        }
                                        else if (scanPayState == 1)
                                        {
                                            message = trpOrderId;
                                            orderStatus = "03";
                                            return 0;
                                        }
                                    }
                                    else
                                    {
                                        // A non-200 status reply ends polling at once with "03",
                                        // without waiting for the timeout.
                                        message = trpOrderId;
                                        orderStatus = "03";
                                        return 0;
                                    }
                                }
                                System.Threading.Thread.Sleep(3000);
                            }
                            // A timeout is reported as "03", but the order may still complete
                            // later. message holds the order id, which is sent in the same
                            // payOrderNo field that BankMis_Check uses, so a caller can pass it
                            // there to keep checking.
                            message = trpOrderId;
                            orderStatus = "03";
                            return 0;
                        }
                    }
                    else
                    {
                        // A rejected payment returns the server's message text, not an order id.
                        message = jsonRetMessage["message"].ToString();
                        orderStatus = "03";
                        return 0;
                    }
                case 2:
                    jsonRetMessage = (JObject)JsonConvert.DeserializeObject(responseString);
                    responseCode = int.Parse(jsonRetMessage["code"].ToString());
                    if (responseCode == 200)
                    {
                        jsonRetDataMessage = (JObject)JsonConvert.DeserializeObject(jsonRetMessage["data"].ToString());
                        // The order id is read before the state, so a missing field throws even
                        // for an immediate success.
                        trpOrderId = jsonRetDataMessage["trpOrderId"].ToString();
                        int refundbankRes = int.Parse(jsonRetDataMessage["orderStatus"].ToString());
                        // State 0 is an immediate success and only state 3 starts polling. Any other
                        // state on a 200 reply leaves the switch and ends at the generic fallback below.
                        if (refundbankRes == 0)
                        {
                            message = "退款成功";
                            orderStatus = "02";
                            return 0;
                        }
                        else if (refundbankRes == 3)//交易处理中
                        {
                            //间隔3秒进行4次查询，每次都是查询
                            for (int i = 0; i < 4; i++)
                            {
                                // Unlike the payment loop, this one sleeps before each query,
                                // giving four queries at roughly 3, 6, 9 and 12 s. Only state 0
                                // ends it early with success. Any other state, including failure,
                                // keeps polling.
                                System.Threading.Thread.Sleep(3000);
                                int scanPayState;
                                if (scanPay_CheckII(trpOrderId, out responseString))
                                {
                                    jsonRetMessage = null;
                                    jsonRetDataMessage = null;
                                    jsonRetMessage = (JObject)JsonConvert.DeserializeObject(responseString);
                                    responseCode = int.Parse(jsonRetMessage["code"].ToString());
                                    if (responseCode == 200)
                                    {
                                        jsonRetDataMessage = (JObject)JsonConvert.DeserializeObject(jsonRetMessage["data"].ToString());
                                        scanPayState = int.Parse(jsonRetDataMessage["orderStatus"].ToString());
                                        if (scanPayState == 0)
                                        {
                                            message = "退款成功";
                                            orderStatus = "02";
                                            return 0;
                                        }
                                    }
                                    else
                                    {
                                        // A non-200 reply during polling ends the refund as "03"
                                        // at once.
                                        message = "退款异常，请查看客户手机退款情况！";
                                        orderStatus = "03";
                                        return 0;
                                    }
                                }
                            }
                            // After four queries without state 0, the refund is reported as
                            // uncertain rather than failed outright.
                            message = "退款异常，请查看客户手机退款情况！";
                            orderStatus = "03";
                            return 0;
                        }
                    }
                    else
                    {
                        // A rejected refund returns the server's message text.
                        message = jsonRetMessage["message"].ToString();
                        orderStatus = "03";
                        return 0;
                    }
                    // This line is reached only for a 200 refund reply whose state is neither 0 nor 3.
                    break;
            }
            // This generic "03" result carries no order id, so the caller cannot follow up through
            // BankMis_Check.
            message = "其他异常";
            orderStatus = "03";
            return 0;
            #endregion
        }
    }
}
