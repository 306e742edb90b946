/*
 * Tests the library as a client would. Each test builds one instance on a window of its own, plays
 * the tag or phone through the one shared reader, and checks the WM_NFC messages on that window
 * and the records on the tag or sent to the phone. Parallel runs are turned off because all tests
 * share that reader, the temporary home folder and the launched file. The static constructor
 * writes NFC.xml before any instance is built. Dispose calls Exit and takes away whatever is in
 * range, so the next test starts with nothing there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using NdefLibrary.Ndef;
using ProximityDll_CS;
using Windows.Networking.Proximity;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test is a client window: it creates ProximityDeviceEvents with its own handle, acts as the tag
// or phone through the stand-in reader, and takes its WM_NFC messages as a client's message loop does.
public class ProximityDeviceEventsTests : IDisposable
{
    /// <summary>
    /// One folder for the whole run, made unique by the Guid. On Linux, .NET maps
    /// LocalApplicationData to XDG_DATA_HOME, so the library looks for NFC.xml under this folder.
    /// </summary>
    private static readonly string home = Path.Combine(Path.GetTempPath(), "nfc-tests-" + Guid.NewGuid());
    /// <summary>
    /// program.sh appends "started" here each time it runs, so its text counts the starts of the k1
    /// program.
    /// </summary>
    private static readonly string launched = Path.Combine(home, "launched");
    private static int lastWindow;

    private readonly ProximityDevice reader = ProximityDevice.GetDefault();
    /// <summary>
    /// Interlocked.Increment gives each instance the next number, starting at 1, so no two tests
    /// share a queue and one test's messages cannot reach another's.
    /// </summary>
    private readonly IntPtr window = new IntPtr(Interlocked.Increment(ref lastWindow));
    private readonly ProximityDeviceEvents nfc;

    static ProximityDeviceEventsTests()
    {
        // NFC.xml where the library reads it: profile k1 names a program that marks its start, k2 one that is not there.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Directory.CreateDirectory(Path.Combine(home, "BRIVERIA", "NFC"));
        string program = Path.Combine(home, "program.sh");
        File.WriteAllText(program, "#!/bin/sh\necho started >> " + launched + "\n");
        // Without the execute bit the k1 program could not be started. WaitForExit makes sure the
        // bit is set before any test runs.
        Process.Start("chmod", "+x " + program).WaitForExit();
        File.WriteAllText(Path.Combine(home, "BRIVERIA", "NFC", "NFC.xml"),
            "<NFC><profile key='k1'><program><path>" + program + "</path></program></profile>" +
            "<profile key='k2'><program><path>" + home + "/none.sh</path></program></profile></NFC>");
    }

    public ProximityDeviceEventsTests()
    {
        nfc = new ProximityDeviceEvents(window);
    }

    public void Dispose()
    {
        // Exit comes first, so the departure caused by TakeAway reaches no running instance of
        // this test.
        nfc.Exit();
        reader.TakeAway();
    }

    /// <summary>
    /// Each string is split at every '=' and only the first two parts are kept.
    /// "text/login=carol,c1" gives type "text/login" and payload "carol,c1"; a string with no '='
    /// throws.
    /// </summary>
    private static byte[] Ndef(params string[] records)
    {
        NdefMessage message = new NdefMessage();
        message.AddRange(records.Select(r => new NdefRecord
        {
            TypeNameFormat = NdefRecord.TypeNameFormatType.Absolute,
            Type = Encoding.UTF8.GetBytes(r.Split('=')[0]),
            Payload = Encoding.UTF8.GetBytes(r.Split('=')[1])
        }));
        return message.ToByteArray();
    }

    private static string[] Records(byte[] ndef)
    {
        // Expects every record to have a type, because FromByteArray leaves Type null when the
        // type length is zero.
        return NdefMessage.FromByteArray(ndef).Select(r => Encoding.UTF8.GetString(r.Type) + "=" + Encoding.UTF8.GetString(r.Payload)).ToArray();
    }

    // The window's next count WM_NFC messages as "wParam,lParam", waiting up to 10 seconds for them.
    private string[] Messages(int count)
    {
        List<string> taken = new List<string>();
        // Polls every 20 ms until count messages are in or 10 seconds pass. If time runs out it
        // returns fewer, so the caller's Assert.Equal shows what did arrive.
        for (DateTime end = DateTime.Now.AddSeconds(10); taken.Count < count && DateTime.Now < end; )
        {
            string message = User32.TakeMessage(window);
            if (message != null)
            {
                taken.Add(message);
            }
            else
            {
                Thread.Sleep(20);
            }
        }
        return taken.ToArray();
    }

    // A tag holding records comes into range and leaves again; the library has read it by then.
    private void Touch(params string[] records)
    {
        reader.BringIntoRange(Ndef(records), false);
        reader.TakeAway();
        // The tests expect "1,0" for a tag that arrives and "2,0" for one that leaves, in that
        // order.
        Assert.Equal(new[] { "1,0", "2,0" }, Messages(2));
    }

    [Fact]
    public void LaunchRecordStartsTheExistingProgramsOfItsProfile()
    {
        // k2's program does not exist, so the launched file must still be absent. Only k1 ever
        // creates it.
        Touch("text/launch=k2");
        Assert.False(File.Exists(launched));

        // A client that has no NFC.xml yet starts nothing, and goes on.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home + "/none");
        // Handle zero keeps this second instance's messages off the test's window, so Touch still
        // sees just its two messages while both instances read the tag.
        ProximityDeviceEvents noProfiles = new ProximityDeviceEvents(IntPtr.Zero);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Touch("text/launch=k2");
        noProfiles.Exit();

        Touch("text/launch=k1");
        string started = "";
        // The program starts on its own time, so the file is polled up to 100 times, 100 ms apart,
        // about 10 seconds in all.
        for (int i = 0; i < 100 && started == ""; i++)
        {
            Thread.Sleep(100);
            started = File.Exists(launched) ? File.ReadAllText(launched) : "";
        }
        // Exactly one line means k1's program ran once and neither k2 touch started anything.
        Assert.Equal("started\n", started);
    }

    // WriteLaunchTag with a blank tag in range: the records written to it.
    private string[] WriteLaunchTagToABlankTag()
    {
        // An empty array is a blank tag; the reader passes no NDEF message to subscribers when the
        // bytes are empty.
        reader.BringIntoRange(new byte[0], false);
        Assert.Equal(new[] { "1,0" }, Messages(1));
        nfc.WriteLaunchTag("k2");
        Assert.Equal(new[] { "4,1" }, Messages(1));
        reader.TakeAway();
        Assert.Equal(new[] { "2,0" }, Messages(1));
        return Records(reader.Tag);
    }

    [Fact]
    public void LoginRecordReadIsKeptWhileSubscribedAndWrittenWithTheLaunchTag()
    {
        // Unsubscribed, the library does not read carol's login, so the written tag's login record
        // is empty. After StartSubscribe the login it read is written back unchanged.
        nfc.StopSubscribe();
        Touch("text/login=carol,c1");
        Assert.Equal(new[] { "text/login=", "text/launch=k2" }, WriteLaunchTagToABlankTag());

        nfc.StartSubscribe();
        Touch("text/login=carol,c1");
        Assert.Equal(new[] { "text/login=carol,c1", "text/launch=k2" }, WriteLaunchTagToABlankTag());
    }

    [Fact]
    public void WriteLogonTagWritesTheEncryptedPasswordToTheTagInRange()
    {
        reader.BringIntoRange(new byte[0], false);
        Assert.Equal(new[] { "1,0" }, Messages(1));
        nfc.WriteLogonTag("alice", "secret");
        Assert.Equal(new[] { "4,1" }, Messages(1));

        string[] records = Records(reader.Tag);
        Assert.Equal("text/launch=", records[1]);
        Assert.StartsWith("text/login=alice,", records[0]);
        // The six-character password is written as Base64 of 16 encrypted bytes after the account
        // name and a comma.
        Assert.Equal(16, Convert.FromBase64String(records[0].Substring("text/login=alice,".Length)).Length);
    }

    [Fact]
    public void WriteLogonTagWaitsForTheNextTagAndMergesWithWhatItHolds()
    {
        // Asked for before any tag is in range, the write is carried out when the next tag
        // arrives. Bob's login is replaced by alice's, and the tag's launch record k2 is kept.
        nfc.WriteLogonTag("alice", "secret");
        reader.BringIntoRange(Ndef("text/login=bob,b1", "text/launch=k2"), false);
        Assert.Equal(new[] { "1,0", "4,1" }, Messages(2));

        string[] records = Records(reader.Tag);
        Assert.StartsWith("text/login=alice,", records[0]);
        Assert.Equal("text/launch=k2", records[1]);
    }

    [Fact]
    public void WriteLaunchTagWaitsForTheNextTagAndWritesABlankOneAfterThreeSeconds()
    {
        nfc.WriteLaunchTag("k2");
        reader.BringIntoRange(new byte[0], false);
        Assert.Equal(new[] { "1,0", "4,1" }, Messages(2));
        Assert.Equal(new[] { "text/login=", "text/launch=k2" }, Records(reader.Tag));
    }

    [Fact]
    public void SendLaunchTagWaitsForAPhoneAndSendsItTheLaunchRecord()
    {
        nfc.SendLaunchTag("k3");
        reader.BringIntoRange(new byte[0], true);
        // A phone brings "4,0" and then "4,1", where the tag writes above bring "4,1" alone.
        Assert.Equal(new[] { "1,0", "4,0", "4,1" }, Messages(3));
        Assert.Equal(new[] { "text/launch=k3" }, Records(reader.Sent.Last()));
    }

    [Fact]
    public void RemoteAndTransferRequestsAreAnsweredWithTheWiFiConnectionRecord()
    {
        // Key.ini holds the password with the two halves of each character's byte swapped: "FV7" is "des".
        string keyDirectory = "/usr/share/BRIVERIA/AI Suite II/WiFi GO!";
        Directory.CreateDirectory(keyDirectory);
        // Encoding.Unicode writes UTF-16 little-endian. The finally block removes the folder under
        // /usr/share even when an assertion fails.
        File.WriteAllText(keyDirectory + "/Key.ini", "FV7", Encoding.Unicode);
        try
        {
            reader.BringIntoRange(Ndef("text/remote=r"), true);
            Assert.Equal(new[] { "1,0", "4,1" }, Messages(2));
            reader.TakeAway();
            reader.BringIntoRange(Ndef("text/transfer=t"), true);
            Assert.Equal(new[] { "2,0", "1,0", "4,1" }, Messages(3));
        }
        finally
        {
            Directory.Delete("/usr/share/BRIVERIA", true);
        }

        // The last two messages sent are the replies, in order: remote first, then transfer.
        string[] sent = reader.Sent.Skip(reader.Sent.Count - 2).SelectMany(Records).ToArray();
        // The reply has -o 32 for remote and 8 for transfer, -i a list of IPv4 addresses each
        // followed by ':' or the space before -p, and -p the decoded password "des".
        Assert.Matches(@"^text/briveria=Wi-Fi GO! -o 32 -i (\d+\.\d+\.\d+\.\d+(:|(?= )))* -p des$", sent[0]);
        Assert.Matches(@"^text/briveria=Wi-Fi GO! -o 8 -i (\d+\.\d+\.\d+\.\d+(:|(?= )))* -p des$", sent[1]);
        // No loopback address may appear in the -i list.
        Assert.DoesNotMatch(@"[ :]127\.", sent[0]);
    }

    [Fact]
    public void WaitingMessageIsWithdrawnByStopPublishAfterTheTagLeft()
    {
        nfc.SendLaunchTag("k3");
        int sent = reader.Sent.Count;
        // A tag, not a phone, comes and goes, so the waiting launch message is not sent. The test
        // expects "4,2" after the departure.
        reader.BringIntoRange(new byte[0], false);
        reader.TakeAway();
        Assert.Equal(new[] { "1,0", "4,0", "2,0", "4,2" }, Messages(4));

        nfc.StopPublish();
        reader.BringIntoRange(new byte[0], true);
        reader.TakeAway();
        Assert.Equal(new[] { "1,0", "2,0" }, Messages(2));
        // After StopPublish, a phone in range gets nothing new.
        Assert.Equal(sent, reader.Sent.Count);
    }

    [Fact]
    public void MessageNotTransmittedWithinThreeSecondsTimesOut()
    {
        nfc.SendLaunchTag("k3");
        reader.BringIntoRange(new byte[0], false);
        // With only a tag in range, the test expects "4,3" within the 10 seconds Messages waits.
        Assert.Equal(new[] { "1,0", "4,0", "4,3" }, Messages(3));
    }

    [Fact]
    public void StartPublishPublishesTheWithdrawnMessageAgain()
    {
        nfc.SendLaunchTag("k4");
        nfc.StopPublish();
        // StopPublish followed by StartPublish must send the same launch record k4 again, which
        // the next phone receives.
        nfc.StartPublish();
        reader.BringIntoRange(new byte[0], true);
        Assert.Equal(new[] { "1,0", "4,1" }, Messages(2));
        Assert.Equal(new[] { "text/launch=k4" }, Records(reader.Sent.Last()));
    }

    [Fact]
    public void IsAliveReportsTheReaderUntilExitAfterWhichNoTagIsRead()
    {
        // The instance built without a handle is never exited here.
        Assert.True(new ProximityDeviceEvents().IsAlive());

        Assert.True(nfc.IsAlive());
        nfc.Exit();
        Assert.False(nfc.IsAlive());
        // Exit posts these three messages to the window.
        Assert.Equal(new[] { "0,1", "0,0", "0,0" }, Messages(3));

        // Other tests may already have started k1, so the file's text is compared before and
        // after, not checked for absence.
        string before = File.Exists(launched) ? File.ReadAllText(launched) : "";
        reader.BringIntoRange(Ndef("text/launch=k1"), false);
        Thread.Sleep(1000);
        Assert.Equal(before, File.Exists(launched) ? File.ReadAllText(launched) : "");
    }
}
