/*
 * Opens the port named in the first argument and logs incoming data until Enter.
 */
#:project ../src/Impulse.csproj
using System.IO.Ports;
using Braratia.Impulse;

var port = new SerialPortC(args[0], 9600, Parity.None, 8, StopBits.One);
port.DataReceived += (sender, e) => { Console.WriteLine("Data received"); port.DiscardInBuffer(); };
port.Open();
Console.ReadLine();
port.Close();
port.Dispose();
