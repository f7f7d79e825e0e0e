/*
 * Runs the server on the first argument's port, else 6010, until a line is read.
 */
using System;

namespace ObdeRia {
    internal static class Program {
        static void Main(string[] args){
            using(LocalPatchServer server=new LocalPatchServer(args.Length>0?int.Parse(args[0]):6010, Console.WriteLine)){ server.Start(); Console.ReadLine(); }
        }
    }
}
