using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Avalonia.Controls;
using ConfiguratorPG411;

namespace PG_411_Configurator
{
    /// <summary>
    /// The device as the firmware-update window sees it: ASCII commands ending in CR over one
    /// serial port, and replies matched by their text.
    /// </summary>
    public static class Device
    {
        public enum OperationResult { Done, Fail, Cancelled }

        public static ComPort port = new ComPort();

        /// <summary>
        /// Sends a command and does not wait for anything.
        /// </summary>
        public static void SendCmd(string cmd)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(cmd);
            port.Transmit(bytes, bytes.Length);
        }

        /// <summary>
        /// Sends a command and waits up to timeoutMs for a reply holding "OK\r".
        /// </summary>
        public static OperationResult SendCmd(string cmd, int timeoutMs)
        {
            SendCmd(cmd);
            if (port.WaitRX(timeoutMs))
            {
                port.ReadPort();
                if (port.Buffer_str.Contains(Bootloader.response_ok))
                    return OperationResult.Done;
            }
            return OperationResult.Fail;
        }
    }

    /// <summary>
    /// The serial port of the firmware-update window with the bytes of the last read.
    /// </summary>
    public class ComPort
    {
        public SerialPort Port { get; } = new SerialPort();
        public byte[] Buffer = Array.Empty<byte>();
        public string Buffer_str = "";

        /// <summary>
        /// Opens the port; errors are thrown to the window that asked for it.
        /// </summary>
        public void OpenPort(string name, int baudRate, Parity parity, int dataBits, StopBits stopBits, Window owner)
        {
            Port.PortName = name;
            Port.BaudRate = baudRate;
            Port.Parity = parity;
            Port.DataBits = dataBits;
            Port.StopBits = stopBits;
            Port.Open();
        }

        public void ClosePort()
        {
            if (Port.IsOpen)
                Port.Close();
        }

        /// <summary>
        /// Takes everything received so far into Buffer and Buffer_str.
        /// </summary>
        public void ReadPort()
        {
            int count = Port.BytesToRead;
            byte[] data = new byte[count];
            int got = 0;
            while (got < count)
                got += Port.Read(data, got, count - got);
            Buffer = data;
            Buffer_str = Encoding.ASCII.GetString(data);
        }

        /// <summary>
        /// Waits up to ms for a reply to start, then until the line has been quiet for 20 ms, so
        /// that the whole reply is there to read.
        /// </summary>
        public bool WaitRX(int ms)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (Port.BytesToRead == 0)
            {
                if (watch.ElapsedMilliseconds > ms)
                    return false;
                Thread.Sleep(1);
            }
            int seen;
            do
            {
                seen = Port.BytesToRead;
                Thread.Sleep(20);
            }
            while (Port.BytesToRead != seen);
            return true;
        }

        public void Transmit(byte[] data, int count)
        {
            Port.Write(data, 0, count);
        }
    }

    /// <summary>
    /// AES-128 with the firmware file's key, one 16-byte block at a time (ECB, no padding), and
    /// the XOR the page frames are sent with.
    /// </summary>
    public static class AES
    {
        public enum KeyLengthType { _128 = 128 }

        static byte[] key = Array.Empty<byte>();

        public static void SetKey(byte[] keyBytes, KeyLengthType length)
        {
            key = keyBytes[..((int)length / 8)];
        }

        public static byte[] Decrypt(byte[] block)
        {
            using Aes aes = Aes.Create();
            aes.Key = key;
            return aes.DecryptEcb(block, PaddingMode.None);
        }

        public static void XOR_bytes(ref byte[] data, ref byte[] key)
        {
            for (int i = 0; i < data.Length; i++)
                data[i] ^= key[i % key.Length];
        }
    }
}
