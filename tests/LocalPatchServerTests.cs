/*
 * Tests LocalPatchServer over real loopback TCP. Each probe writes a version string and reads
 * until the server closes the connection, expecting READY. The server's log callback fills a
 * concurrent queue, which the tests poll because log lines may arrive after the reply.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace ObdeRia {
    public class LocalPatchServerTests {
        /// <summary>
        /// Binding to port 0 lets the OS choose a free port, which is released for the server to
        /// take.
        /// </summary>
        static int FreePort(){ TcpListener l=new TcpListener(IPAddress.Loopback,0); l.Start(); int p=((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }
        static string Probe(int port,string version){
            // ReadToEnd returns only once the server closes its side after replying.
            using(TcpClient c=new TcpClient("127.0.0.1",port)){ NetworkStream s=c.GetStream(); byte[] b=Encoding.ASCII.GetBytes(version); s.Write(b,0,b.Length); return new StreamReader(s).ReadToEnd(); }
        }
        static void WaitFor(ConcurrentQueue<string> log,string start){
            // Polls up to 100 times at 100 ms, about ten seconds, before the final assert.
            for(int i=0;i<100&&!log.Any(l=>l.StartsWith(start));i++) Thread.Sleep(100);
            Assert.Contains(log,l=>l.StartsWith(start));
        }

        [Fact]
        public void AnswersProbesInTurnAndStopsCleanly(){
            int port=FreePort(); ConcurrentQueue<string> log=new ConcurrentQueue<string>();
            using(LocalPatchServer server=new LocalPatchServer(port,log.Enqueue)){
                server.Start();
                Assert.Equal("READY",Probe(port,"1.2.3"));
                Assert.Equal("READY",Probe(port,"4.5.6\n"));
                // The logged version has its trailing newline removed, so "4.5.6\n" is logged as
                // '4.5.6'.
                WaitFor(log,"Patch probe version='1.2.3' -> READY");
                WaitFor(log,"Patch probe version='4.5.6' -> READY");
            }
            // Gives shutdown time to log anything before checking for errors.
            Thread.Sleep(500);
            Assert.DoesNotContain(log,l=>l.Contains("error"));
            // Rebinding succeeds only if disposal released the listener.
            TcpListener again=new TcpListener(IPAddress.Loopback,port); again.Start(); again.Stop();
        }

        [Fact]
        public void LogsTakenPortAndDropsSilentClient(){
            int port=FreePort(); ConcurrentQueue<string> log=new ConcurrentQueue<string>(), taken=new ConcurrentQueue<string>();
            using(LocalPatchServer server=new LocalPatchServer(port,log.Enqueue)){
                server.Start();
                // A taken port is logged once rather than thrown from Start.
                using(LocalPatchServer second=new LocalPatchServer(port,taken.Enqueue)) second.Start();
                Assert.StartsWith("Local patch responder not started: AddressAlreadyInUse",Assert.Single(taken));
                // A client that connects and closes without sending is logged as an error, and the
                // next probe still gets READY.
                using(new TcpClient("127.0.0.1",port)) WaitFor(log,"Patch responder error:");
                Assert.Equal("READY",Probe(port,"1.2.3"));
            }
        }
    }
}
