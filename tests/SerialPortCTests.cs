using System;
using System.IO.Ports;
using Braratia.Impulse;
using Xunit;

public class SerialPortCTests
{
    [Fact]
    public void CloseOfAPortThatIsNotOpenThrows()
    {
        using var port = new SerialPortC("COM3", 9600, Parity.None, 8, StopBits.One);
        Assert.Throws<InvalidOperationException>(port.Close);
    }
}
