// Base of the stand-in servers: an HttpListener on a loopback port, served on a background thread.
using System;
using System.Net;
using System.Threading;

namespace Stubs
{
    public abstract class LoopbackServer
    {
        private readonly HttpListener _listener = new HttpListener();

        /// <summary>Called by the derived constructor once its fields are set.</summary>
        protected void Start(int port)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public virtual void Stop()
        {
            _listener.Close();
        }

        protected abstract void Handle(HttpListenerContext context);

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;

                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }
    }
}
