// Stand-in for the parent code-generation tool's side of the named pipe (the tool itself is a host
// program that this machine lacks). Usage: PipeClient PIPE < SESSION
// Sends each line of standard input to the server and prints each line the server answers, until
// the server closes the pipe (a session ends with EXIT).
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace torneTec.TargetLink.Xcg.PipeClient
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: PipeClient PIPE < SESSION");
                return 2;
            }
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", args[0], PipeDirection.InOut))
            {
                pipe.Connect(30000);
                StreamReader reader = new StreamReader(pipe);
                StreamWriter writer = new StreamWriter(pipe) { AutoFlush = true };
                Thread printer = new Thread(() =>
                {
                    string answer;
                    while ((answer = reader.ReadLine()) != null)
                    {
                        Console.WriteLine(answer);
                    }
                });
                printer.Start();
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    writer.WriteLine(line);
                }
                printer.Join();
            }
            return 0;
        }
    }
}
