using System;
using System.IO.Ports;

namespace PrinterTesting
{
    /// <summary>
    /// What the window and its worker threads send each other. what is one of MainWindow's MSG_
    /// codes; the other fields are filled as that code needs.
    /// </summary>
    public class Message
    {
        public int what;
        public bool result;
        public string str1;
        public string str2;
        public object obj1;

        public string port;
        public string usbport;
        public string comport;
        public int combaudrate;
        public Parity comparity;
        public string ipaddress;
        public int ipport;
        public string lptport;
        public byte[] data;
    }
}
