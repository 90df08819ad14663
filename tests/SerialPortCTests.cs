/*
 * Tests SerialPortC failures on a missing device and event delivery on a temporary named pipe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Braratia.Impulse;
using Xunit;

public class SerialPortCTests
{
    [Fact]
    public void OpenOfAMissingPortAndCloseOfAPortThatIsNotOpenThrow()
    {
        using var port = new SerialPortC("COM3", 9600, Parity.None, 8, StopBits.One);
        Assert.Throws<IOException>(port.Open);
        // Close must throw after the failed Open, so that failure leaves the port closed.
        Assert.Throws<InvalidOperationException>(port.Close);
    }

    [Fact]
    public void DataReceivedIsRaisedOnceWhenTheHandlerDiscards()
    {
        string fifo = Path.GetTempPath() + Guid.NewGuid();
        Process.Start("mkfifo", fifo).WaitForExit();
        using var port = new SerialPortC(fifo, 9600, Parity.None, 8, StopBits.One);
        int raised = 0;
        // Discarding inside the handler empties the input, so one write should raise the event
        // only once.
        port.DataReceived += (sender, e) => { raised++; port.DiscardInBuffer(); };
        port.Open();
        port.Close();
        // Reopening after Close checks that the event still fires on a port that was closed once.
        port.Open();
        File.WriteAllText(fifo, "hello");
        Thread.Sleep(500);
        Assert.Equal(1, raised);
        port.Close();
        port.Open();
        port.Dispose();
        File.Delete(fifo);
        Assert.False(port.IsOpen);
    }
}
