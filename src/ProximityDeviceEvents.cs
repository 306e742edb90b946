/*
 * Wraps the default Windows proximity (NFC) device. It subscribes to NDEF messages, tracks tag
 * arrival and departure, and publishes NDEF messages that are either pushed to a peer or written
 * onto a tag. Events and write progress are posted to a client window as one message id with
 * wParam/lParam codes. Tag writing is a state machine in WriteTagFlag: requests made with no
 * device present are parked, then DeviceArrived, DeviceDeparted, NDEFmessageReceived and the
 * transmit callback publish the stored tagBuffer and move the state on. Incoming launch records
 * are matched against profiles in a local XML file to start programs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

using Windows.Foundation;
using Windows.Networking.Proximity;
using Windows.Storage.Streams;

using System.Xml;
using System.IO;
using System.Security.Cryptography;

namespace ProximityDll_CS
{
        /// <summary>
        /// One instance owns at most one subscription and one published message at a time, each
        /// tracked by its id with -1 meaning none; Exit releases both along with the device
        /// handlers and wait handles.
        /// </summary>
        public class ProximityDeviceEvents
        {
            /// <summary>
            /// WM_USER is the start of the Win32 private message range; WM_NFC is the only message
            /// id posted, with wParam naming the event kind and lParam a detail.
            /// </summary>
            private const int WM_USER = 0x0400;
            private const int WM_NFC = WM_USER + 2527;

            /// <summary>
            /// PostMessage queues the message on the window's thread and returns without waiting,
            /// so device callbacks and worker threads never block on the client UI.
            /// </summary>
            [DllImport("user32.dll", SetLastError = true)]
            private static extern bool PostMessage(System.IntPtr hWnd, uint Msg, int wParam, int lParam);

            /// <summary>
            /// Both events start unsignalled and are waited on for three seconds by the workers
            /// started in DeviceArrived; Exit closes them and sets them to null, which the workers
            /// check before waiting.
            /// </summary>
            private AutoResetEvent WaitHandle;
            private AutoResetEvent NewTagHandle;

            /// <summary>
            /// Worker from the latest arrival in the Wait state, kept so a later arrival or
            /// departure can abort it while nothing is published.
            /// </summary>
            private Thread NewTagThread;

            private ProximityDevice _ProximityDevice;
            private IntPtr _ClientWnd;

            /// <summary>
            /// True between DeviceArrived and DeviceDeparted; the write and send methods use it to
            /// choose between publishing at once and parking the request.
            /// </summary>
            private bool IsDeviceArrived;
            /// <summary>
            /// Set by the tag builders and changed by the device callbacks; StopPublish always puts
            /// it back to None.
            /// </summary>
            private WriteTagStatus WriteTagFlag;

            /// <summary>
            /// None is idle, Start asks for a publish on the next arrival, Wait holds a login or
            /// launch write until the tag's current content is read, Retry republishes after a
            /// departure, and Finish marks a transmitted message.
            /// </summary>
            private enum WriteTagStatus
            {
                None,
                Start,
                Wait,
                Retry,
                Finish,
                Cancel,
                Error,
            };

            //for WriteTag
            public long publishedMessageId = -1;
            /// <summary>
            /// Set to "NDEF" for messages pushed to a peer and "NDEF:WriteTag" for messages written
            /// onto a tag; DeviceArrived and StartPublish reuse whichever value was set last.
            /// </summary>
            private String protocol = "NDEF";
            /// <summary>
            /// Encoded NDEF message from the most recent builder call, republished unchanged on
            /// later arrivals.
            /// </summary>
            private IBuffer tagBuffer;

            //for Subscribe
            public long subscriptionId = -1;

            /// <summary>
            /// Path of the XML profile list searched when a launch record is read.
            /// </summary>
            private string xmlPath = "";

            //for Launch
            private string LogonTag = "";
            private string LaunchTag = "";

            /// <summary>
            /// Only fetches the device; no subscription, handlers, wait handles or window
            /// notifications are set up, because _ClientWnd stays zero.
            /// </summary>
            public ProximityDeviceEvents()
            {
                _ProximityDevice = ProximityDevice.GetDefault();
            }

            public ProximityDeviceEvents(IntPtr hWnd)
            {
                //reset utility flags
                publishedMessageId = -1;
                subscriptionId = -1;
                protocol = "NDEF";

                xmlPath = "";
                LogonTag = "";
                LaunchTag = "";

                //get path of NFC.xml
                xmlPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                xmlPath += "\\BRIVERIA\\NFC\\NFC.xml";

                _ClientWnd = hWnd;
                _ProximityDevice = ProximityDevice.GetDefault();
                if (_ProximityDevice != null)
                {
                    // protocol is still "NDEF" here, so the subscription receives plain NDEF
                    // messages whatever protocol later publishes use.
                    subscriptionId = _ProximityDevice.SubscribeForMessage(protocol, NDEFmessageReceived);
                    _ProximityDevice.DeviceArrived += DeviceArrived;
                    _ProximityDevice.DeviceDeparted += DeviceDeparted;

                    // The wait handles exist only when a device was found; the workers return
                    // early if they are null.
                    WaitHandle = new AutoResetEvent(false);
                    NewTagHandle = new AutoResetEvent(false);
                }
            }

            public bool IsAlive()
            {
                // Also posts (0, 1) or (0, 0) to the client so it learns the result
                // asynchronously.
                bool result = (_ProximityDevice!=null);

                NotifyWindow(0, Convert.ToInt32(result));

                return result;
            }

        public void Exit()
        {
            if (_ProximityDevice != null)
            {
                StopSubscribe();
                StopPublish();
                _ProximityDevice.DeviceArrived -= DeviceArrived;
                // The pauses between detaching the handlers and posting (0, 0) give callbacks
                // already in progress time to finish before the device reference is dropped.
                Thread.Sleep(500);
                _ProximityDevice.DeviceDeparted -= DeviceDeparted;
                Thread.Sleep(500);

                NotifyWindow(0, 0);
            }
            _ProximityDevice = null;

            if (WaitHandle != null)
            {
                WaitHandle.Close();
                WaitHandle.Dispose();
                WaitHandle = null;
            }

            if (NewTagHandle != null)
            {
                NewTagHandle.Close();
                NewTagHandle.Dispose();
                NewTagHandle = null;
            }
        }

            void DeviceArrived(ProximityDevice proximityDevice)
            {
                // Posts (1, 0); the flag set here is what the send and write methods test.
                IsDeviceArrived = true;
                NotifyWindow(1, 0);

                // For Start or Retry, publishes the stored buffer if nothing is published yet,
                // posts (4, 0), then watches for three seconds.
                if (WriteTagFlag == WriteTagStatus.Start || WriteTagFlag == WriteTagStatus.Retry)
                {
                    if (publishedMessageId == -1)
                    {
                        publishedMessageId = _ProximityDevice.PublishBinaryMessage(protocol, tagBuffer, messageTransmittedHandler);
                        NotifyWindow(4, 0);
                    }

                    ThreadStart ts = new ThreadStart(() =>
                    {
                        if (WaitHandle == null)
                        {
                            return;
                        }
                        // If the handle is not signalled within three seconds and a message is
                        // still published, posts (4, 3) unless the write already finished or was
                        // reset, then withdraws the message.
                        if (!WaitHandle.WaitOne(TimeSpan.FromSeconds(3)))
                        {
                            if (publishedMessageId == -1)
                            {
                                return;
                            }
                            if (WriteTagFlag != WriteTagStatus.Finish && WriteTagFlag != WriteTagStatus.None)
                            {
                                NotifyWindow(4, 3);
                            }
                            StopPublish();
                        }
                    });

                    Thread thread = new Thread(ts);
                    thread.IsBackground = true;
                    thread.Start();
                }
                else if (WriteTagFlag == WriteTagStatus.Wait)
                {
                    // A worker from an earlier Wait-state arrival is aborted only while nothing is
                    // published, so a write already under way is not cut off.
                    if (NewTagThread != null && NewTagThread.IsAlive)
                    {
                        if (publishedMessageId == -1)
                        {
                            NewTagThread.Abort();
                        }
                    }

                    ThreadStart ts = new ThreadStart(() =>
                    {
                        if (NewTagHandle == null)
                        {
                            return;
                        }
                        // The tag's existing NDEF content normally arrives through
                        // NDEFmessageReceived; if nothing arrives within three seconds and the tag
                        // is still present, calling it with null skips parsing and goes straight
                        // to publishing the pending records.
                        if (!NewTagHandle.WaitOne(TimeSpan.FromSeconds(3)))
                        {
                            if (WriteTagFlag != WriteTagStatus.Finish && WriteTagFlag != WriteTagStatus.None && IsDeviceArrived == true)
                            {
                                NDEFmessageReceived(null, null);
                            }
                        }
                    });

                    NewTagThread = new Thread(ts);
                    NewTagThread.IsBackground = true;
                    NewTagThread.Start();
                }
            }

            void DeviceDeparted(ProximityDevice proximityDevice)
            {
                // Posts (2, 0), then updates the write state.
                IsDeviceArrived = false;
                NotifyWindow(2, 0);

                if (WriteTagFlag == WriteTagStatus.None)
                {
                    return;
                }
                else if (WriteTagFlag == WriteTagStatus.Finish || WriteTagFlag == WriteTagStatus.Cancel)
                {
                    WriteTagFlag = WriteTagStatus.None;
                }
                else if (WriteTagFlag == WriteTagStatus.Start || WriteTagFlag == WriteTagStatus.Retry || WriteTagFlag == WriteTagStatus.Error)
                {
                    if (publishedMessageId != -1)
                    {
                        NotifyWindow(4, 2);
                    }
                    WriteTagFlag = WriteTagStatus.Retry;
                }

                if (NewTagThread != null && NewTagThread.IsAlive)
                {
                    if (publishedMessageId == -1)
                    {
                        NewTagThread.Abort();
                    }
                }
            }

            /// <summary>
            /// Republishes the current tagBuffer under the current protocol, so one of the builder
            /// methods must have run first.
            /// </summary>
            public void StartPublish()
            {
                if (_ProximityDevice != null)
                {
                    publishedMessageId = _ProximityDevice.PublishBinaryMessage(protocol, tagBuffer, messageTransmittedHandler);
                }
            }

            /// <summary>
            /// Withdraws the published message if any and always resets the state to None, which
            /// also clears Finish.
            /// </summary>
            public void StopPublish()
            {
                if (publishedMessageId != -1)
                {
                    _ProximityDevice.StopPublishingMessage(publishedMessageId);
                    publishedMessageId = -1;
                }

                WriteTagFlag = WriteTagStatus.None;
            }

            /// <summary>
            /// Builds a one-record message with a command string carrying an option number, the
            /// local IPv4 addresses and a decoded key, and pushes it under plain "NDEF".
            /// </summary>
            public void SendWiFiGOTag(Boolean value)
            {
                string command;

                if (value == true)
                {
                    // Adding chars to a string appends their text, so true gives "-o 32" and false
                    // gives "-o 8".
                    command = "Wi-Fi GO! -o " + '3' + '2' + " -i ";
                }
                else
                {
                    command = "Wi-Fi GO! -o " + '8' + " -i ";
                }

                //get local ip address
                IPAddress[] ipv4Addresses = GetAllUnicastAddresses();
                int index = 0;
                foreach (IPAddress address in ipv4Addresses)
                {
                    if (index > 0)
                    {
                        command += ":";
                    }
                    command += address.ToString();
                    index++;
                }

                //get string of password
                string pw = ""; 
                // If the key file is missing, pw stays empty and the command ends with " -p ".
                GetPassword(ref pw);
                command += " -p ";
                command += pw;

                //write tag
                NdefLibrary.Ndef.NdefRecord record = new NdefLibrary.Ndef.NdefRecord
                {
                    TypeNameFormat = NdefLibrary.Ndef.NdefRecord.TypeNameFormatType.Absolute,
                    Type = Encoding.UTF8.GetBytes("text/briveria"),
                    Payload = Encoding.UTF8.GetBytes(command)
                };

                NdefLibrary.Ndef.NdefMessage message = new NdefLibrary.Ndef.NdefMessage { record };

                var dataWriter = new DataWriter();
                dataWriter.UnicodeEncoding = Windows.Storage.Streams.UnicodeEncoding.Utf8;
                dataWriter.WriteBytes(message.ToByteArray());

                // DetachBuffer hands the written bytes over as an IBuffer that stays in tagBuffer
                // for later republishing.
                tagBuffer = dataWriter.DetachBuffer();

                protocol = "NDEF";
                // With a device present, any earlier message is withdrawn and this one published
                // at once; otherwise Start makes DeviceArrived publish it.
                if (IsDeviceArrived == true)
                {
                    if (publishedMessageId != -1)
                    {
                        _ProximityDevice.StopPublishingMessage(publishedMessageId);
                    }
                    publishedMessageId = _ProximityDevice.PublishBinaryMessage(protocol, tagBuffer, messageTransmittedHandler);
                }
                else
                {
                    WriteTagFlag = WriteTagStatus.Start;
                }
            }

            /// <summary>
            /// Encrypts the password, forms "account,cipher" and either parks it as a pending login
            /// write or writes a two-record tag at once.
            /// </summary>
            public void WriteLogonTag(string account, string password)
            {
                //password encrypt
                string cipherData = "";
                string key = "KEY_PLACEHOLDER_0000000000000000"; //key length = 32(256/8) bytes
                string iv = "IV_PLACEHOLDER00";                  //iv length = 16(128/8) bytes
                AesCryptoServiceProvider Aes = new AesCryptoServiceProvider();
                Aes.BlockSize = 128;
                Aes.KeySize = 256;
                Aes.IV = Encoding.Default.GetBytes(iv);
                Aes.Key = Encoding.Default.GetBytes(key);
                Aes.Mode = CipherMode.CBC;
                // Zero padding fills the last block with zero bytes, so a 5-byte password becomes
                // one 16-byte block and a 24-character Base64 string.
                Aes.Padding = PaddingMode.Zeros;

                byte[] toEncryptArray = Encoding.Default.GetBytes(password);
                using (ICryptoTransform encrypto = Aes.CreateEncryptor())
                {
                    byte[] resultArray = encrypto.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
                    cipherData = Convert.ToBase64String(resultArray, 0, resultArray.Length);
                }

                //write tag
                string command = String.Format("{0},{1}", account, cipherData);

                // With no tag present the login is stored and LaunchTag cleared, so the pending
                // write holds only the login until the tag's own launch record is read in
                // NDEFmessageReceived.
                if (IsDeviceArrived == false)
                {
                    WriteTagFlag = WriteTagStatus.Wait;
                    LogonTag = command;
                    LaunchTag = "";
                    return;
                }

                NdefLibrary.Ndef.NdefRecord record1 = new NdefLibrary.Ndef.NdefRecord
                {
                    TypeNameFormat = NdefLibrary.Ndef.NdefRecord.TypeNameFormatType.Absolute,
                    Type = Encoding.UTF8.GetBytes("text/login"),
                    Payload = Encoding.UTF8.GetBytes(command)
                };

                // With a tag present, the launch record carries whatever LaunchTag currently
                // holds, usually the value read from this tag.
                NdefLibrary.Ndef.NdefRecord record2 = new NdefLibrary.Ndef.NdefRecord
                {
                    TypeNameFormat = NdefLibrary.Ndef.NdefRecord.TypeNameFormatType.Absolute,
                    Type = Encoding.UTF8.GetBytes("text/launch"),
                    Payload = Encoding.UTF8.GetBytes(LaunchTag)
                };

                NdefLibrary.Ndef.NdefMessage message = new NdefLibrary.Ndef.NdefMessage { record1, record2};

                var dataWriter = new DataWriter();
                dataWriter.UnicodeEncoding = Windows.Storage.Streams.UnicodeEncoding.Utf8;
                dataWriter.WriteBytes(message.ToByteArray());

                tagBuffer = dataWriter.DetachBuffer();

                // "NDEF:WriteTag" makes the publish write the message onto the tag rather than
                // push it to a peer.
                protocol = "NDEF:WriteTag";
                publishedMessageId = _ProximityDevice.PublishBinaryMessage(protocol, tagBuffer, messageTransmittedHandler);
            }

            /// <summary>
            /// Mirror of WriteLogonTag for the launch record: parks the arguments with LogonTag
            /// cleared, or writes both records using the current LogonTag.
            /// </summary>
            public void WriteLaunchTag(string arguments)
            {
                if (IsDeviceArrived == false)
                {
                    WriteTagFlag = WriteTagStatus.Wait;
                    LogonTag = "";
                    LaunchTag = arguments;
                    return;
                }

                NdefLibrary.Ndef.NdefRecord record1 = new NdefLibrary.Ndef.NdefRecord
                {
                    TypeNameFormat = NdefLibrary.Ndef.NdefRecord.TypeNameFormatType.Absolute,
                    Type = Encoding.UTF8.GetBytes("text/login"),
                    Payload = Encoding.UTF8.GetBytes(LogonTag)
                };
                NdefLibrary.Ndef.NdefRecord record2 = new NdefLibrary.Ndef.NdefRecord
                {
                    TypeNameFormat = NdefLibrary.Ndef.NdefRecord.TypeNameFormatType.Absolute,
                    Type = Encoding.UTF8.GetBytes("text/launch"),
                    Payload = Encoding.UTF8.GetBytes(arguments)
                };

                NdefLibrary.Ndef.NdefMessage message = new NdefLibrary.Ndef.NdefMessage { record1, record2 };

                var dataWriter = new DataWriter();
                dataWriter.UnicodeEncoding = Windows.Storage.Streams.UnicodeEncoding.Utf8;
                dataWriter.WriteBytes(message.ToByteArray());

                tagBuffer = dataWriter.DetachBuffer();

                protocol = "NDEF:WriteTag";
                publishedMessageId = _ProximityDevice.PublishBinaryMessage(protocol, tagBuffer, messageTransmittedHandler);
            }

            /// <summary>
            /// Pushes a single launch record under plain "NDEF", at once if a device is present or
            /// on the next arrival through Start.
            /// </summary>
            public void SendLaunchTag(string arguments)
            {
                NdefLibrary.Ndef.NdefRecord record = new NdefLibrary.Ndef.NdefRecord
                {
                    TypeNameFormat = NdefLibrary.Ndef.NdefRecord.TypeNameFormatType.Absolute,
                    Type = Encoding.UTF8.GetBytes("text/launch"),
                    Payload = Encoding.UTF8.GetBytes(arguments)
                };

                NdefLibrary.Ndef.NdefMessage message = new NdefLibrary.Ndef.NdefMessage { record};

                var dataWriter = new DataWriter();
                dataWriter.UnicodeEncoding = Windows.Storage.Streams.UnicodeEncoding.Utf8;
                dataWriter.WriteBytes(message.ToByteArray());

                tagBuffer = dataWriter.DetachBuffer();

                protocol = "NDEF";

                if (IsDeviceArrived)
                {
                    publishedMessageId = _ProximityDevice.PublishBinaryMessage(protocol, tagBuffer, messageTransmittedHandler);
                }
                else
                {
                    WriteTagFlag = WriteTagStatus.Start;
                }
            }


            /// <summary>
            /// Uses the literal "NDEF", so it is not affected by protocol changes made by the
            /// publish methods.
            /// </summary>
            public void StartSubscribe()
            {
                if (_ProximityDevice != null)
                {
                    subscriptionId = _ProximityDevice.SubscribeForMessage("NDEF", NDEFmessageReceived);
                }
            }

            public void StopSubscribe()
            {
                // Both checks are needed because Exit calls this after the device may already be
                // gone.
                if (subscriptionId != -1 && _ProximityDevice != null)
                {
                    _ProximityDevice.StopSubscribingForMessage(subscriptionId);
                    subscriptionId = -1;
                }
            }

            /// <summary>
            /// Parses every record of an incoming message, storing login and launch values and
            /// acting on launch and reply-request types, then completes any pending Wait write; a
            /// null message skips parsing.
            /// </summary>
            private void NDEFmessageReceived(ProximityDevice device, ProximityMessage message)
            {
                if (message != null)
                {
                    NdefLibrary.Ndef.NdefMessage getMessage = NdefLibrary.Ndef.NdefMessage.FromByteArray(message.Data.ToArray());

                    foreach (NdefLibrary.Ndef.NdefRecord record in getMessage)
                    {
                        // The first record without a type ends parsing; later records are ignored.
                        if (record.Type == null)
                        {
                            break;
                        }

                        //Type
                        string type = Encoding.UTF8.GetString(record.Type);
                        if (type.CompareTo("text/logon") == 0 || type.CompareTo("text/login")==0)
                        {
                            if (record.Payload != null)
                            {
                                // In Wait, a pending value is kept and the tag's value fills only
                                // an empty slot; this is how a pending login write keeps the
                                // launch record already on the tag.
                                if (WriteTagFlag != WriteTagStatus.Wait || LogonTag.Length == 0)
                                {
                                    LogonTag = Encoding.UTF8.GetString(record.Payload);
                                }
                            }
                        }
                        else if (type.CompareTo("text/launch") == 0)
                        {
                            if (record.Payload != null)
                            {
                                if (WriteTagFlag != WriteTagStatus.Wait || LaunchTag.Length == 0)
                                {
                                    LaunchTag = Encoding.UTF8.GetString(record.Payload);
                                    // Launch lookups run only outside Wait, so reading a tag that
                                    // is about to be rewritten starts nothing.
                                    if (WriteTagFlag != WriteTagStatus.Wait)
                                    {
                                        System.Diagnostics.Trace.WriteLine("***** XmlReader *****");
                                        System.Diagnostics.Trace.WriteLine(xmlPath);
                                        if (!System.IO.File.Exists(xmlPath))
                                        {
                                            // A missing profile file skips only the launch
                                            // handling; later records are still parsed.
                                            continue;
                                        }

                                        //Create the XmlReader object.
                                        XmlReader reader = XmlReader.Create(xmlPath);

                                        XmlDocument doc = new XmlDocument();
                                        using (reader)
                                        {
                                            doc.Load(reader);
                                        }
                                        // Expected layout: root element, "profile" children each
                                        // with a key attribute, and grandchildren whose first
                                        // child is a PATH element holding a file path.
                                        XmlNodeList NodeList = doc.DocumentElement.SelectNodes("profile");

                                        foreach (XmlNode node in NodeList)
                                        {
                                            XmlAttributeCollection Attr = node.Attributes;
                                            // Every profile must carry a key attribute, because
                                            // its Value is read without a null check; the
                                            // comparison is exact and case-sensitive.
                                            if (Attr["key"].Value == LaunchTag)
                                            {
                                                foreach (XmlNode child in node.ChildNodes)
                                                {
                                                    XmlNode fnode = child.FirstChild;
                                                    // The PATH name match ignores case; every matching
                                                    // child whose file exists is started, so one profile
                                                    // can launch several programs.
                                                    if ((fnode!=null) && (string.Equals(fnode.Name, "PATH",StringComparison.CurrentCultureIgnoreCase)))
                                                    {
                                                        string cmd = fnode.InnerText;

                                                        System.Diagnostics.Trace.WriteLine(cmd);
                                                        if (System.IO.File.Exists(cmd))
                                                        {
                                                            System.Diagnostics.Process.Start(cmd);
                                                        }
                                                        else
                                                        {
                                                            System.Diagnostics.Trace.WriteLine("File Not Exist!");
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        reader.Close();
                                    }
                                }
                            }
                        }
                        else if (type.CompareTo("text/remote") == 0)
                        {
                            // These record types make the class reply with its own command
                            // message, using option 32 or 8.
                            SendWiFiGOTag(true);
                        }
                        else if (type.CompareTo("text/transfer") == 0)
                        {
                            SendWiFiGOTag(false);
                        }
                    }  // foreach (NdefLibrary.Ndef.NdefRecord record in getMessage)
                }

                // Publishes the stored login and launch values as one tag write and moves to
                // Retry, so a departure before transmission leads to another attempt on the next
                // arrival.
                if (WriteTagFlag == WriteTagStatus.Wait)
                {
                    //write tag
                    NdefLibrary.Ndef.NdefRecord record1 = new NdefLibrary.Ndef.NdefRecord
                    {
                        TypeNameFormat = NdefLibrary.Ndef.NdefRecord.TypeNameFormatType.Absolute,
                        Type = Encoding.UTF8.GetBytes("text/login"),
                        Payload = Encoding.UTF8.GetBytes(LogonTag)
                    };

                    NdefLibrary.Ndef.NdefRecord record2 = new NdefLibrary.Ndef.NdefRecord
                    {
                        TypeNameFormat = NdefLibrary.Ndef.NdefRecord.TypeNameFormatType.Absolute,
                        Type = Encoding.UTF8.GetBytes("text/launch"),
                        Payload = Encoding.UTF8.GetBytes(LaunchTag)
                    };

                    NdefLibrary.Ndef.NdefMessage writeMessage = new NdefLibrary.Ndef.NdefMessage { record1, record2 };

                    var dataWriter = new DataWriter();
                    dataWriter.UnicodeEncoding = Windows.Storage.Streams.UnicodeEncoding.Utf8;
                    dataWriter.WriteBytes(writeMessage.ToByteArray());

                    tagBuffer = dataWriter.DetachBuffer();

                    protocol = "NDEF:WriteTag";
                    publishedMessageId = _ProximityDevice.PublishBinaryMessage(protocol, tagBuffer, messageTransmittedHandler);
                    WriteTagFlag = WriteTagStatus.Retry;
                }

            }

            /// <summary>
            /// Builds one NDEF text record by hand and writes it to the tag; each password
            /// character is shifted up by its index plus one, so "abc" becomes "bdf".
            /// </summary>
            private void write_nfc_text(string account, string password)
            {
                WriteTagFlag = WriteTagStatus.Retry;

                string password_encrypt = "";
                for (int i = 0; i < password.Length; i++)
                {
                    password_encrypt += (char)(password[i] + i + 1);
                }

                //write tag
                string command = String.Format("{0},{1}", account, password_encrypt);

                byte[] tmp = Encoding.UTF8.GetBytes(command);

                string code = "en";
                string status = "T";
                // 1 byte for flags, length of language code bytes, 1 byte for record type "T",
                // 2 bytes for language code, n payload bytes (payload = actual data of your record)
                byte[] payload = new byte[tmp.Length + 1
                    + Encoding.UTF8.GetByteCount(status) + 1
                    + 3
                    + 1];

                // Bits 7, 6, 4 and 0 give 0xD1: a single short record holding a well-known type.
                byte data = 0x00;
                set_bit(ref data, 7, true);
                set_bit(ref data, 6, true);
                set_bit(ref data, 4, true);
                set_bit(ref data, 0, true);
                payload[0] = data;
                // Type length 1, then the payload length: status byte, two language bytes and the
                // text, e.g. a 3-byte command gives 6; the cast keeps only the low eight bits.
                payload[1] = 0x01;
                payload[2] = (byte)(tmp.Length + 0x03);
                payload[3] = Encoding.UTF8.GetBytes("T")[0];
                // The status byte holds the language code length, 2, followed by "en".
                payload[4] = 0x02;

                byte[] b_code = Encoding.UTF8.GetBytes(code);
                payload[5] = b_code[0];
                payload[6] = b_code[1];
                // The header fills bytes 0 to 6, so the text starts at 7 and the array, sized text
                // plus 7, is filled exactly.
                Array.Copy(tmp, 0, payload, 7, tmp.Length);

                var dataWriter = new DataWriter();
                dataWriter.UnicodeEncoding = Windows.Storage.Streams.UnicodeEncoding.Utf8;
                dataWriter.WriteBytes(payload);

                tagBuffer = dataWriter.DetachBuffer();

                publishedMessageId = _ProximityDevice.PublishBinaryMessage("NDEF:WriteTag", tagBuffer, messageTransmittedHandler);
            }

            /// <summary>
            /// Sets or clears one bit given its index; column 4 gives mask 16, so a source of 0x01
            /// becomes 0x11 when enabled.
            /// </summary>
            private void set_bit(ref byte source, int column, bool enable)
            {
                int value = (int)System.Math.Pow(2, column);
                if (enable == true)
                {
                    source = (byte)(source | value);
                }
                else
                {
                    source = (byte)(source & (~value));
                }
            }


            /// <summary>
            /// Called once the message has been sent or written: posts (4, 1), then StopPublish
            /// withdraws it and resets the state from Finish to None.
            /// </summary>
            private void messageTransmittedHandler(ProximityDevice sender, long messageId)
            {
                WriteTagFlag = WriteTagStatus.Finish;
                NotifyWindow(4, 1);
                StopPublish();
            }

            private void NotifyWindow(int wParam, int lParam)
            {
                // With no window handle, as after the parameterless constructor, notifications are
                // silently dropped.
                if (this._ClientWnd != System.IntPtr.Zero)
                {
                        PostMessage(this._ClientWnd, WM_NFC, wParam, lParam);
                }   
            }

            /// <summary>
            /// Collects unicast addresses of interfaces that are up, skipping loopback and IPv6, so
            /// in practice the IPv4 addresses.
            /// </summary>
            private static IPAddress[] GetAllUnicastAddresses()
            {
                List<IPAddress> list = new List<IPAddress>();
                NetworkInterface[] allNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface networkInterface in allNetworkInterfaces)
                {
                    if (networkInterface.OperationalStatus != OperationalStatus.Up)
                    {
                        continue;
                    }
                    IPInterfaceProperties interfaceProperties = networkInterface.GetIPProperties();
                    foreach (IPAddressInformation unicastAddress in interfaceProperties.UnicastAddresses)
                    {
                        if (IPAddress.IsLoopback(unicastAddress.Address) || unicastAddress.Address.AddressFamily == AddressFamily.InterNetworkV6)
                        {
                            continue;
                        }
                        list.Add(unicastAddress.Address);
                    }
                }
                return list.ToArray();
            }

            /// <summary>
            /// Reads a UTF-16 file from the all-users application data folder and appends each
            /// character with its low two hex digits swapped onto pw; returns false without
            /// touching pw if the file is missing.
            /// </summary>
            private static bool GetPassword(ref string pw)
            {
                string key_path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                key_path += "\\BRIVERIA\\AI Suite II\\WiFi GO!\\Key.ini";

                if (!System.IO.File.Exists(key_path))
                {
                    return false;
                }

                string all_content = System.IO.File.ReadAllText(key_path, Encoding.Unicode);

                foreach (char c in all_content)
                {
                    char new_char = c;

                    SwapChar(ref new_char);

                    pw += new_char;
                }

                return true;
            }

            /// <summary>
            /// Swaps the low and high four bits of the character's lowest byte and drops any higher
            /// bits: 0x41 becomes 0x14.
            /// </summary>
            private static void SwapChar(ref char cData)
            {
                int tmp = Convert.ToInt32(cData);
                int nRight = tmp & (0x0F);
                int nLeft = (tmp >> 4) & (0x0F);
                int nResult = (nRight << 4) + nLeft;

                cData = Convert.ToChar(nResult);
            }

        }
}
