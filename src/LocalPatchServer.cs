/*
 * Runs a TCP responder bound to the loopback address only, on a background thread. Each connection
 * gets one read of up to 32 bytes, which is logged as a version string, and then an "READY" reply
 * before the connection closes. Call Start before anything else. Dispose sets the stopping flag
 * and stops the listener, so the blocked accept throws and the loop exits without logging.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ObdeRia {
    internal sealed class LocalPatchServer : IDisposable {
        private readonly int _port;
        private readonly Action<string> _log;
        private TcpListener _listener;
        private Thread _thread;
        /// <summary>
        /// Volatile so the accept thread sees the flag that Dispose sets.
        /// </summary>
        private volatile bool _stopping;
        public LocalPatchServer(int port, Action<string> log) { _port = port; _log = log; }
        public void Start() {
            // If the bind fails, for example because the port is taken, the error is only logged
            // and no thread is started.
            try { _listener = new TcpListener(IPAddress.Loopback, _port); _listener.Start(); _thread = new Thread(AcceptLoop){IsBackground=true, Name="ixrotor patch responder"}; _thread.Start(); _log("Local patch responder listening on 127.0.0.1:" + _port); }
            catch(SocketException ex){ _log("Local patch responder not started: "+ex.SocketErrorCode+" - "+ex.Message); }
        }
        void AcceptLoop(){
            while(!_stopping && _listener != null){
                try{
                    using(TcpClient c = _listener.AcceptTcpClient()){
                        // A single Read takes only what arrived first; for example "1.2\r\n" is
                        // logged as "1.2". The reply does not depend on what was received. The
                        // 3000 ms timeouts stop a silent client from stalling the loop.
                        c.ReceiveTimeout=c.SendTimeout=3000; NetworkStream s=c.GetStream(); byte[] b=new byte[32]; int n=s.Read(b,0,b.Length); string received=Encoding.ASCII.GetString(b,0,n).Trim('\0','\r','\n',' '); byte[] ok=Encoding.ASCII.GetBytes("READY"); s.Write(ok,0,ok.Length); s.Flush(); _log("Patch probe version='"+received+"' -> READY");
                    }
                } catch(SocketException){ if(!_stopping) _log("Patch responder socket error; continuing."); }
                catch(Exception ex){ if(!_stopping) _log("Patch responder error: "+ex.Message); }
            }
        }
        /// <summary>
        /// Stopping the listener makes the pending AcceptTcpClient throw, which ends the loop.
        /// </summary>
        public void Dispose(){ _stopping=true; try{ if(_listener!=null)_listener.Stop(); }catch{} }
    }
}
