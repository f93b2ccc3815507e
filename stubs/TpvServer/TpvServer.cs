// Stand-in for the back-office server, which can't be had here: it logs a TPV in and takes
// the remote operations that the worker sends, as the worker's code expects them.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TpvServer
{
    public class TpvServer
    {
        /// <summary>
        /// The operations accepted so far: their path and form fields.
        /// </summary>
        public List<Tuple<string, NameValueCollection>> Operations = new List<Tuple<string, NameValueCollection>>();

        private HttpListener listener = new HttpListener();
        private HashSet<string> idus = new HashSet<string>();
        private string user, password;

        public TpvServer(string prefix, string _user, string _password)
        {
            listener.Prefixes.Add(prefix);
            user = _user;
            password = _password;
        }

        /// <summary>
        /// Usage: TpvServer.exe PREFIX USER PASSWORD, for example http://localhost:8085/tpv/ caja1 caja1pass
        /// </summary>
        static void Main(string[] args)
        {
            new TpvServer(args[0], args[1], args[2]).Start();
            Console.WriteLine("Listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() => { while (true) Answer(listener.GetContext()); }) { IsBackground = true }.Start();
        }

        private void Answer(HttpListenerContext context)
        {
            NameValueCollection form = new NameValueCollection();
            foreach (string field in new StreamReader(context.Request.InputStream).ReadToEnd().Split('&'))
                form[WebUtility.UrlDecode(field.Split('=')[0])] = WebUtility.UrlDecode(field.Substring(field.IndexOf('=') + 1));
            string path = context.Request.Url.AbsolutePath, reply;
            if (path.EndsWith("validateTPV"))
            {
                string idu = "";
                if (form["user"] == user && form["password"] == password)
                    idus.Add(idu = Guid.NewGuid().ToString("N"));
                reply = JsonConvert.SerializeObject(new { Idu = idu });
            }
            else
            {
                string data = form["venta"] ?? form["comunicacion"], error = null;
                if (string.IsNullOrEmpty(form["idu"]))
                    error = "idu_empty";
                else if (!idus.Contains(form["idu"]))
                    error = "idu_error";
                else
                    try { JToken.Parse(data); } catch { error = "data_error"; }
                if (error == null)
                {
                    lock (Operations)
                        Operations.Add(Tuple.Create(path, form));
                    Console.WriteLine(path + " " + data);
                }
                reply = JsonConvert.SerializeObject(new { Error = error, Result = new { Success = error == null } });
            }
            byte[] body = Encoding.UTF8.GetBytes(reply);
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
