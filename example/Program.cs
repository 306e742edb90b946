// The library's example: a console client that does what a client window does. It creates
// ProximityDeviceEvents with its window handle, prints each WM_NFC message that it takes from its
// message queue, and reads commands: one for each public call, and a few that act as the tag or
// phone at the stand-in NFC reader.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using NdefLibrary.Ndef;
using ProximityDll_CS;
using Windows.Networking.Proximity;

static class Program
{
    private const string Usage = @"Commands:
  IsAlive
  WriteLogonTag ACCOUNT PASSWORD
  WriteLaunchTag ARGUMENTS
  SendLaunchTag ARGUMENTS
  SendWiFiGOTag true|false
  StartSubscribe | StopSubscribe | StartPublish | StopPublish | Exit
  tag [TYPE=PAYLOAD ...]     a tag holding these records comes into range
  phone [TYPE=PAYLOAD ...]   a phone holding these records comes into range
  away                       the tag or phone leaves
  show                       the records on the tag and those sent to the phone
End of input (Ctrl-D) ends the example.";

    private static void Main()
    {
        // NFC.xml where the library reads it, unless one is there already.
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRIVERIA", "NFC");
        // Copies only when the file is missing, so an NFC.xml already in the folder is kept.
        // File.Copy throws if no NFC.xml sits beside the executable.
        if (!File.Exists(Path.Combine(folder, "NFC.xml")))
        {
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NFC.xml"), Path.Combine(folder, "NFC.xml"));
        }

        // PeekMessage takes only messages for the handle it is given, so the library and the loop
        // below must use the same value.
        IntPtr window = new IntPtr(1);
        ProximityDeviceEvents nfc = new ProximityDeviceEvents(window);
        ProximityDevice reader = ProximityDevice.GetDefault();

        Thread messageLoop = new Thread(() =>
        {
            while (true)
            {
                string message;
                // Takes every waiting WM_NFC message before sleeping 50 ms, so a burst prints
                // together and an idle queue is polled about twenty times a second.
                while ((message = User32.TakeMessage(window)) != null)
                {
                    Console.WriteLine("WM_NFC " + message);
                }
                Thread.Sleep(50);
            }
        });
        // As a background thread, the endless loop does not keep the process alive once Main
        // returns.
        messageLoop.IsBackground = true;
        messageLoop.Start();

        Console.WriteLine(Usage);
        string line;
        // ReadLine gives null at end of input, which ends the loop and the example.
        while ((line = Console.ReadLine()) != null)
        {
            // Runs of spaces give no empty words, so a blank line yields command "" and prints the
            // usage. No argument can hold a space.
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string command = words.Length > 0 ? words[0] : "";
            bool value;
            // Each command needs its exact word count, and SendWiFiGOTag needs a parseable true or
            // false; anything else prints the usage.
            if (command == "IsAlive" && words.Length == 1) Console.WriteLine(nfc.IsAlive());
            else if (command == "WriteLogonTag" && words.Length == 3) nfc.WriteLogonTag(words[1], words[2]);
            else if (command == "WriteLaunchTag" && words.Length == 2) nfc.WriteLaunchTag(words[1]);
            else if (command == "SendLaunchTag" && words.Length == 2) nfc.SendLaunchTag(words[1]);
            else if (command == "SendWiFiGOTag" && words.Length == 2 && bool.TryParse(words[1], out value)) nfc.SendWiFiGOTag(value);
            else if (command == "StartSubscribe" && words.Length == 1) nfc.StartSubscribe();
            else if (command == "StopSubscribe" && words.Length == 1) nfc.StopSubscribe();
            else if (command == "StartPublish" && words.Length == 1) nfc.StartPublish();
            else if (command == "StopPublish" && words.Length == 1) nfc.StopPublish();
            else if (command == "Exit" && words.Length == 1) nfc.Exit();
            else if (command == "tag" || command == "phone")
            {
                NdefMessage message = new NdefMessage();
                // Each word after the command becomes one Absolute record, split at its first '='
                // only. "text/launch=k1" gives type "text/launch" and payload "k1", "a=b=c" gives
                // payload "b=c", and a word with no '=' gets an empty payload.
                message.AddRange(words.Skip(1).Select(word => word.Split(new[] { '=' }, 2)).Select(parts => new NdefRecord
                {
                    TypeNameFormat = NdefRecord.TypeNameFormatType.Absolute,
                    Type = Encoding.UTF8.GetBytes(parts[0]),
                    Payload = Encoding.UTF8.GetBytes(parts.Length > 1 ? parts[1] : "")
                }));
                // With no words the message has no records and its bytes are empty. Only "phone"
                // brings in a phone; "tag" brings a tag.
                reader.BringIntoRange(message.ToByteArray(), command == "phone");
            }
            else if (command == "away" && words.Length == 1) reader.TakeAway();
            else if (command == "show" && words.Length == 1)
            {
                Console.WriteLine("tag:  " + Records(reader.Tag));
                foreach (byte[] sent in reader.Sent)
                {
                    Console.WriteLine("sent: " + Records(sent));
                }
            }
            else Console.WriteLine(Usage);
        }
    }

    /// <summary>
    /// Shows an NDEF message as "type=payload" records separated by spaces. Null or empty bytes
    /// show "(none)", and a record with no type shows as "=payload".
    /// </summary>
    private static string Records(byte[] ndef)
    {
        if (ndef == null || ndef.Length == 0)
        {
            return "(none)";
        }
        return string.Join(" ", NdefMessage.FromByteArray(ndef).Select(r =>
            (r.Type == null ? "" : Encoding.UTF8.GetString(r.Type)) + "=" + Encoding.UTF8.GetString(r.Payload)));
    }
}
