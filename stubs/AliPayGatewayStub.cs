// Stand-in for the Alipay gateway, a billing service these machines cannot reach: HTTP on
// 127.0.0.1 that answers the notify verification query with "true" only for a notify_id that a
// test's own call marked paid, and "false" for any other.
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;

namespace SpaceBuilder.Pay.Stubs
{
    public class AliPayGatewayStub
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly HashSet<string> paidNotifyIDs = new HashSet<string>();

        public AliPayGatewayStub(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void MarkPaid(string notifyID)
        {
            lock (paidNotifyIDs)
                paidNotifyIDs.Add(notifyID);
        }

        public void Start()
        {
            listener.Start();
            Thread serve = new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    bool paid;
                    lock (paidNotifyIDs)
                        paid = paidNotifyIDs.Contains(context.Request.QueryString["notify_id"] ?? "");
                    byte[] answer = Encoding.ASCII.GetBytes(paid ? "true" : "false");
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            });
            serve.IsBackground = true;
            serve.Start();
        }
    }
}
