using System;
using System.Windows.Forms;
using GW7472Utility;
using Commands = GW7472Utility.EipEncapsulationPack.EncapsulationCommands;

namespace Example
{
    /// <summary>
    /// What a caller does: builds packets, hands the device's answer back, and shows the reboot
    /// dialog. The caller owns the socket; here the device's answer is written out by hand.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            EipEncapsulationPack pack = new EipEncapsulationPack();
            byte[] register = pack.SendEncapsulation(Commands.RegisterSession, null);
            Console.WriteLine("RegisterSession:   " + BitConverter.ToString(register));

            // The device echoes the request with the session handle it assigned.
            byte[] answer = (byte[])register.Clone();
            BitConverter.GetBytes(0x00010203u).CopyTo(answer, 4);
            Console.WriteLine("Answer accepted:   " + pack.ReceiveEncapsulation(answer));
            Console.WriteLine("Session handle:    0x" + pack.mSessionHandle.ToString("X8"));

            byte[] read = pack.SendEncapsulation(Commands.SendRRData, new byte[] { 0x32, 0, 0, 0, 0, 0, 0, 0 });
            Console.WriteLine("Read settings:     " + BitConverter.ToString(read));
            Console.WriteLine("UnRegisterSession: " + BitConverter.ToString(pack.SendEncapsulation(Commands.UnRegisterSession, null)));

            ProgressForm form = new ProgressForm();
            Timer timer = new Timer();
            timer.Interval = 20;
            timer.Tick += (sender, e) =>
            {
                form.pBar.Value += 1;
                if (form.pBar.Value == 100)
                {
                    timer.Stop();
                    form.Close();
                }
            };
            timer.Start();
            Application.Run(form);
        }
    }
}
