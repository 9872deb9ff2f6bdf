// Stand-in for EZMicServer.exe, EZ Microphone's C audio engine and its virtual microphone,
// which are not rebuilt here. It speaks the engine's side of the link that App reads: at
// start no phone ("sources") and the pairing line (payload ezmic://<this machine>/, with
// ?pin=<code> while an access code is set, then the QR code's rows, '1' dark, '0' light),
// then the lines of an optional EZMicServer.txt beside it, so that a tester can stand in for
// phones. On "pin" it prints the new pairing line; it ends on "quit" or at the end of its input.
using System;
using System.IO;
using System.Text;
using QRCoder;

namespace EZMicServer
{
    internal static class Program
    {
        private static string pin;

        private static void Main()
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            Console.WriteLine("sources");
            Pairing();

            string extra = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EZMicServer.txt");
            if (File.Exists(extra))
            {
                foreach (string line in File.ReadAllLines(extra))
                {
                    Console.WriteLine(line);
                }
            }

            string input;
            while ((input = Console.ReadLine()) != null)
            {
                string[] fields = input.Split('\t');
                if (fields[0] == "quit")
                {
                    return;
                }

                if (fields[0] == "pin")
                {
                    pin = fields.Length > 1 && fields[1].Length > 0 ? fields[1] : null;
                    Pairing();
                }
            }
        }

        private static void Pairing()
        {
            string payload = "ezmic://" + Environment.MachineName + "/" + (pin != null ? "?pin=" + pin : "");
            var line = new StringBuilder("pairing\t" + payload);
            using (var generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M))
            {
                // QRCoder's matrix holds a quiet zone of 4 modules: the window draws its own.
                int size = data.ModuleMatrix.Count;
                for (int y = 4; y < size - 4; y++)
                {
                    line.Append('\t');
                    for (int x = 4; x < size - 4; x++)
                    {
                        line.Append(data.ModuleMatrix[y][x] ? '1' : '0');
                    }
                }
            }

            Console.WriteLine(line);
        }
    }
}
