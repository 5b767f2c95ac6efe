namespace App.Credentials
{
    /// <summary>
    /// A decoded reply of the 8-byte-header protocol: command and status echo, address, the result
    /// word (0 for success) and the payload.
    /// </summary>
    public class DeviceFrame
    {
        public int Command;
        public int Status;
        public int Address;
        public int Result;
        public byte[] Payload;

        public string Describe()
        {
            return "Got Cmd 0x" + Command.ToString("X") + " Sta 0x" + Status.ToString("X") + " Addr " + Address
                + " Result " + Result + " Len " + (Payload == null ? 0 : Payload.Length);
        }
    }
}
