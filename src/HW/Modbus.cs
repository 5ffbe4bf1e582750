/*
 * Talks Modbus RTU through one shared SerialPort that Open configures and Close releases. SendFc3,
 * SendFc6 and SendFc16 build request bodies and pass them to Exchange, which adds the CRC, writes
 * the frame, reads a reply of the size the caller predicts and validates it before the caller
 * checks the payload. Failures reach callers as false, with the reason in message. After a port
 * error closes the port, lost makes the next exchange reopen it with the settings left on sp,
 * until Open or Close clears the flag.
 */
using System;
using System.IO.Ports;

namespace ConfiguratorPG411.HW
{
    /// <summary>
    /// Modbus RTU master over one serial port: frames with CRC-16 (low byte first), waits a
    /// bounded time for the reply and checks address, function, length and CRC. tx counts requests
    /// sent and rx valid replies; message tells why the last exchange failed.
    /// </summary>
    public static class Modbus
    {
        /// <summary>
        /// Also the lock object of Exchange, so exchanges from different threads run one at a time.
        /// </summary>
        public static SerialPort sp = new SerialPort();
        public static int tx, rx;
        public static string message = "";

        /// <summary>
        /// Set when the port broke during an exchange (the adapter went away), so the next
        /// exchange opens it again by name.
        /// </summary>
        static bool lost;

        public static bool Open(string portName, int baudRate, int dataBits, Parity parity, StopBits stopBits, bool handshake)
        {
            try
            {
                if (sp.IsOpen)
                    sp.Close();
                sp.PortName = portName;
                sp.BaudRate = baudRate;
                sp.DataBits = dataBits;
                sp.Parity = parity;
                sp.StopBits = stopBits;
                sp.Handshake = handshake ? Handshake.RequestToSend : Handshake.None;
                // Applies to each Read call: the reply must start within 50 ms and no gap inside
                // it may be longer, or Exchange reports no answer.
                sp.ReadTimeout = 50;
                sp.WriteTimeout = 500;
                sp.Open();
                // A fresh open cancels any pending reopen left by an earlier port error.
                lost = false;
                return true;
            }
            catch (Exception ex)
            {
                message = "Не удалось открыть порт " + portName + ": " + ex.Message;
                return false;
            }
        }

        public static void Close()
        {
            // Cleared so that an exchange after a deliberate close reports the port closed instead
            // of reopening it.
            lost = false;
            try
            {
                if (sp.IsOpen)
                    sp.Close();
            }
            catch { }
        }

        public static bool SendFc3(byte addr, byte fn, ushort start, ushort count, ref short[] values)
        {
            // The reply is address, function, byte count, 2 bytes per register and CRC, so count 2
            // expects 9 bytes.
            byte[] reply = Exchange(new byte[] { addr, fn, (byte)(start >> 8), (byte)start, (byte)(count >> 8), (byte)count }, 5 + 2 * count);
            if (reply == null)
                return false;
            if (reply[2] != 2 * count)
            {
                message = "Неверная длина ответа";
                return false;
            }
            // An array already long enough is reused, so entries past count keep their old values.
            if (values == null || values.Length < count)
                Array.Resize(ref values, count);
            for (int i = 0; i < count; i++)
                values[i] = (short)(reply[3 + 2 * i] << 8 | reply[4 + 2 * i]);
            return true;
        }

        public static bool SendFc6(byte addr, ushort reg, short value)
        {
            byte[] request = { addr, 6, (byte)(reg >> 8), (byte)reg, (byte)(value >> 8), (byte)value };
            byte[] reply = Exchange(request, 8);
            if (reply == null)
                return false;
            // Bytes 2 to 5 hold the register and the value; the 8-byte reply must echo both.
            for (int i = 2; i < 6; i++)
            {
                if (reply[i] != request[i])
                {
                    message = "Прибор ответил другим значением";
                    return false;
                }
            }
            return true;
        }

        public static bool SendFc16(byte addr, ushort start, ushort count, short[] values)
        {
            // 7 header bytes (address, function 16, start, count, byte count) plus 2 per register;
            // Exchange adds the CRC.
            byte[] request = new byte[7 + 2 * count];
            request[0] = addr;
            request[1] = 16;
            request[2] = (byte)(start >> 8);
            request[3] = (byte)start;
            request[4] = (byte)(count >> 8);
            request[5] = (byte)count;
            request[6] = (byte)(2 * count);
            for (int i = 0; i < count; i++)
            {
                request[7 + 2 * i] = (byte)(values[i] >> 8);
                request[8 + 2 * i] = (byte)values[i];
            }
            // The reply to function 16 repeats only start and count, 8 bytes with CRC.
            byte[] reply = Exchange(request, 8);
            if (reply == null)
                return false;
            if (reply[2] != request[2] || reply[3] != request[3] || reply[4] != request[4] || reply[5] != request[5])
            {
                message = "Неверный ответ прибора";
                return false;
            }
            return true;
        }

        /// <summary>
        /// CRC-16/MODBUS: initial 0xFFFF, reflected polynomial 0xA001.
        /// </summary>
        public static ushort Crc16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        /// <summary>
        /// Sends the request with its CRC and reads a reply of the expected length (5 bytes for
        /// an exception). Returns the checked reply, or null with message set.
        /// </summary>
        static byte[] Exchange(byte[] body, int expected)
        {
            lock (sp)
            {
                byte[] frame = new byte[body.Length + 2];
                body.CopyTo(frame, 0);
                ushort crc = Crc16(body, body.Length);
                // Low CRC byte first; the check on the reply reads it the same way.
                frame[^2] = (byte)crc;
                frame[^1] = (byte)(crc >> 8);
                try
                {
                    // Only a port closed by a port error is reopened, with the name and settings
                    // still held by sp.
                    if (lost && !sp.IsOpen)
                    {
                        sp.Open();
                        lost = false;
                    }
                    if (!sp.IsOpen)
                    {
                        message = "Порт закрыт";
                        return null;
                    }
                    // Drops stale bytes, such as a reply that arrived after an earlier timeout, so
                    // they are not read as this reply.
                    sp.DiscardInBuffer();
                    // Counted before the write, so a request whose write throws still counts.
                    tx++;
                    sp.Write(frame, 0, frame.Length);

                    byte[] reply = new byte[expected];
                    int got = 0;
                    while (got < expected)
                    {
                        got += sp.Read(reply, got, expected - got);
                        // A set high bit in the function byte marks an exception reply of only 5
                        // bytes (address, function, code, CRC); shrinking expected stops the loop
                        // waiting for bytes that never come.
                        if (got >= 2 && (reply[1] & 0x80) != 0 && expected > 5)
                            expected = 5;
                    }
                    // Checked before address and function, so a corrupted frame is reported as a
                    // checksum error.
                    if (Crc16(reply, expected - 2) != (reply[expected - 2] | reply[expected - 1] << 8))
                    {
                        message = "Ошибка контрольной суммы ответа";
                        return null;
                    }
                    // Compared without the exception bit so that an exception reply to this
                    // request reaches the next check.
                    if (reply[0] != body[0] || (reply[1] & 0x7F) != body[1])
                    {
                        message = "Ответ не на этот запрос";
                        return null;
                    }
                    if ((reply[1] & 0x80) != 0)
                    {
                        message = "Прибор отклонил запрос, код исключения " + reply[2];
                        return null;
                    }
                    rx++;
                    return reply;
                }
                catch (TimeoutException)
                {
                    // A timeout leaves the port open and lost unset; the next exchange simply
                    // tries again.
                    message = "Нет ответа от прибора";
                    return null;
                }
                catch (Exception ex)
                {
                    message = "Ошибка порта: " + ex.Message;
                    // Any other error, such as a removed adapter, closes the port and marks it
                    // lost for reopening.
                    lost = true;
                    try { sp.Close(); } catch { }
                    return null;
                }
            }
        }
    }
}
