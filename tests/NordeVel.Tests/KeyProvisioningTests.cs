using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using App.Server.Faults;
using Codec;
using NordeVel.KeyApi;
using NordeVel.Tests.Support;
using Xunit;

namespace NordeVel.Tests
{
    /// <summary>
    /// Keys on the IR encoder (324 in the device state file, the server stand-in): the key loop
    /// through UsbWorker, KeyUpdateWorker and KeyProvisioner with the real KeyClient, and the
    /// pass-through framing. Each test uses its own key serial, since a simulated key keeps its
    /// configuration for the run of the process.
    /// </summary>
    [Collection("Worker")]
    public class KeyProvisioningTests
    {
        private static void Encoder(string keySerial, string version = "3.09")
        {
            Devices.Set("{ \"pid\": 324, \"serial\": \"1E000001\", \"state\": { \"version\": \"" + version + "\""
                + (keySerial == null ? "" : ", \"key\": { \"serial\": \"" + keySerial + "\" }") + " } }");
        }

        /// <summary>
        /// Changes the server's "keyService" data.
        /// </summary>
        private static void Data(ServerStandIn server, Action<SimpleJson.JsonObject> change)
        {
            SimpleJson.JsonObject root = (SimpleJson.JsonObject)SimpleJson.SimpleJson.DeserializeObject(File.ReadAllText(server.DataFile));
            change((SimpleJson.JsonObject)root["keyService"]);
            File.WriteAllText(server.DataFile, SimpleJson.SimpleJson.SerializeObject(root));
        }

        private static SimpleJson.JsonObject Object(SimpleJson.JsonObject parent, params string[] path)
        {
            foreach (string name in path)
            {
                if (!parent.ContainsKey(name))
                {
                    parent[name] = new SimpleJson.JsonObject();
                }
                parent = (SimpleJson.JsonObject)parent[name];
            }
            return parent;
        }

        /// <summary>
        /// A started worker whose digit prompts are answered in order: pairs of prompt text and
        /// answer, each pair used once.
        /// </summary>
        private static ScriptedUI Start(ServerStandIn server, params string[] answers)
        {
            Devices.ForgetCredentials();
            ScriptedUI ui = new ScriptedUI();
            ui.Settings.ServerURL = server.Url;
            ui.Settings.issuePassword = "12345678";
            List<string> left = answers.ToList();
            ui.Answer = line =>
            {
                lock (left)
                {
                    for (int i = 0; line.StartsWith("digits: ") && i < left.Count; i += 2)
                    {
                        if (line.Contains(left[i]))
                        {
                            string answer = left[i + 1];
                            left.RemoveRange(i, 2);
                            return ScriptedUI.Digits(answer);
                        }
                    }
                    return null;
                }
            };
            ui.Start();
            return ui;
        }

        private static int Count(ScriptedUI ui, string text)
        {
            return ui.Lines.Count(l => l.Contains(text));
        }

        /// <summary>
        /// Takes the key off (and dismisses the error shown, which the worker waits for when the
        /// key is off before it looks) and waits until the key loop asks for the next one.
        /// </summary>
        private static void TakeKeyOff(ScriptedUI ui, bool dismissError = false)
        {
            int before = Count(ui, "info: Please insert a key.");
            Encoder(null);
            if (dismissError)
            {
                ui.Worker.PostEvent(Category.ErrorDismissed);
            }
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            while (Count(ui, "info: Please insert a key.") == before && watch.ElapsedMilliseconds < 20000)
            {
                System.Threading.Thread.Sleep(100);
            }
            Assert.True(Count(ui, "info: Please insert a key.") > before, string.Join("\n", ui.Lines));
        }

        [Fact]
        public void IssueAsksForTheNumberAndANewPinThenRelaysAndWaitsForTheNextKey()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                Encoder("4B000101");
                ScriptedUI ui = Start(server,
                    "issue or mission number", "99999", "issue or mission number", "12345",
                    "create a new", "1111", "Confirm", "2222", "create a new", "1234", "Confirm", "1234");
                try
                {
                    ui.WaitFor("keyReady: Success. Please remove the key.|False", 40000);
                    Assert.Equal(2, Count(ui, "digits: Please enter the issue or mission number."));
                    Assert.Equal(2, Count(ui, "digits: Please create a new PIN"));
                    Assert.True(ui.Saw("progress: Processing events and preparing the key configuration...|3 audit events"));
                    Assert.True(ui.Saw("progress: Sending a request to the server..."));
                    server.WaitForLog("key K4B000101 configured as 100");
                    Assert.Contains("\"pin\": \"1234\"", File.ReadAllText(server.DataFile));

                    TakeKeyOff(ui);
                }
                finally
                {
                    ui.Stop();
                    Devices.None();
                }
            }
        }

        [Fact]
        public void AnIssuedKeyIsConfiguredAfterItsPinIsVerifiedAndADelayStopsIt()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                Data(server, ks => Object(ks, "keys", "K4B000102")["keyNumber"] = "101");
                Encoder("4B000102");
                ScriptedUI ui = Start(server, "enter your PIN", "1111", "enter your PIN", "2468");
                try
                {
                    ui.WaitFor("keyReady: Success. Please remove the key.|False", 40000);
                    Assert.Equal(2, Count(ui, "digits: Please enter your PIN."));
                    Assert.True(ui.Saw("progress: PIN verified."));
                    server.WaitForLog("key K4B000102 configured as 101");

                    TakeKeyOff(ui);
                    Data(server, ks => Object(ks, "people", "8")["failedPins"] = 3);
                    Encoder("4B000102");
                    ui.WaitFor("error: Too many wrong PINs for Alan Turing.", 30000);
                    Assert.Equal(2, Count(ui, "digits: Please enter your PIN."));
                }
                finally
                {
                    ui.Stop();
                    Devices.None();
                }
            }
        }

        [Fact]
        public void PlansToDisableReturnToTheVaultOrDenyShowTheirMessage()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                Data(server, ks => Object(ks, "keys", "K4B000103")["plan"] = "DISABLE");
                Encoder("4B000103");
                ScriptedUI ui = Start(server);
                try
                {
                    ui.WaitFor("keyReady: The key is disabled.|True", 40000);
                    server.WaitForLog("key K4B000103 disabled");

                    TakeKeyOff(ui);
                    Data(server, ks =>
                    {
                        Object(ks, "keys", "K4B000103")["plan"] = "PLEASE_RETURN_TO_VAULT";
                        Object(ks, "keys", "K4B000103")["vault"] = "North";
                    });
                    Encoder("4B000103");
                    ui.WaitFor("warning: Please return this key to the vault named North.", 30000);

                    TakeKeyOff(ui);
                    Data(server, ks => Object(ks, "accounts", "Default")["disabled"] = true);
                    Encoder("4B000103");
                    ui.WaitFor("error: The account is disabled.", 30000);
                }
                finally
                {
                    ui.Stop();
                    Devices.None();
                }
            }
        }

        [Fact]
        public void TakingTheKeyOffDuringAPromptShowsKeyRemoved()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                Encoder("4B000104");
                ScriptedUI ui = Start(server);
                try
                {
                    ui.WaitFor("digits: Please enter the issue or mission number.", 40000);
                    Encoder(null);
                    ui.WaitFor("warning: The key was removed.");
                }
                finally
                {
                    ui.Stop();
                    Devices.None();
                }
            }
        }

        [Fact]
        public void CancelAtAPromptLeavesTheKeyUntilItIsTakenOff()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                Encoder("4B000108");
                ScriptedUI ui = Start(server);
                try
                {
                    ui.WaitFor("digits: Please enter the issue or mission number.", 40000);
                    ui.Worker.PostEvent(ScriptedUI.Cancel());
                    ui.WaitFor("info: Please remove the key.");
                    System.Threading.Thread.Sleep(1500);
                    Assert.Equal(1, Count(ui, "digits: Please enter the issue or mission number."));

                    TakeKeyOff(ui);
                }
                finally
                {
                    ui.Stop();
                    Devices.None();
                }
            }
        }

        [Fact]
        public void ARelayedRequestRefusedWithAMessageShowsItAndAnotherRefusalFailsTheConfiguration()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                Data(server, ks =>
                {
                    Object(ks, "keys", "K4B000105")["keyNumber"] = "101";
                    Object(ks, "keyNumbers", "101").Remove("doors");
                });
                Encoder("4B000105");
                ScriptedUI ui = Start(server, "enter your PIN", "2468", "enter your PIN", "2468");
                try
                {
                    ui.WaitFor("error: Key 101 has no access profile.", 40000);

                    TakeKeyOff(ui, true);
                    Data(server, ks =>
                    {
                        Object(ks, "keyNumbers", "101")["doors"] = new SimpleJson.JsonArray { "Main entrance" };
                        Object(ks, "keys", "K4B0001FF")["keyNumber"] = "101";
                    });
                    Encoder("4B000105");
                    ui.WaitFor("error: The key could not be configured. The web service responded with HTTP 409.", 30000);
                }
                finally
                {
                    ui.Stop();
                    Devices.None();
                }
            }
        }

        [Fact]
        public void AnEncoderBelow309IsUpgradedAndFoundAgainAt309()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                Encoder(null, "3.08");
                ScriptedUI ui = Start(server);
                try
                {
                    ui.WaitFor("progress: Upgrading the IR encoder firmware...|Version 3.08 to 3.09", 40000);
                    ui.WaitFor("progress: Waiting for the device to restart...");
                    ui.WaitFor("footer: IR Encoder 10  1E000001, firmware 3.09", 30000);
                    Assert.True(ui.Saw("increment: 42|42"));
                }
                finally
                {
                    ui.Stop();
                    Devices.None();
                }
            }
        }

        [Fact]
        public void AnIrKeyShownToTheEnrollerIsProvisionedThere()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                Data(server, ks => Object(ks, "keys", "K4B000107")["keyNumber"] = "101");
                Devices.Set("{ \"pid\": 380, \"serial\": \"0E000001\", \"state\": {} }");
                ScriptedUI ui = Start(server, "enter your PIN", "2468");
                try
                {
                    ui.WaitFor("generic: Ready. Present", 40000);
                    Devices.Set("{ \"pid\": 380, \"serial\": \"0E000001\", \"state\": { \"irKey\": { \"serial\": \"4B000107\" } } }");
                    ui.WaitFor("keyReady: Success. Please remove the key.|False", 30000);
                    server.WaitForLog("key K4B000107 configured as 101");
                }
                finally
                {
                    ui.Stop();
                    Devices.None();
                }
            }
        }

        private static object Call(object target, string method, params object[] args)
        {
            try
            {
                return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        [Fact]
        public void RequestsFromTheKeyAreParsedAndResponsesFramedInBlocks()
        {
            Encoder("4B000106");
            try
            {
                ScriptedUI ui = new ScriptedUI();
                UsbWorker worker = new UsbWorker(ui, "2.44.4.0");
                ui.Worker = worker;
                IrEncoderDevice io = new IrEncoderDevice(new DeviceLink(DeviceLink.Find(324).GetPath()), ms => { });
                App.Credentials.DeviceId key = io.GetKeyId(true);
                KeyProvisioner provisioner = new KeyProvisioner(key, io, worker);
                KeyClient keyClient = io.CreateKeyClient(key);

                Assert.StartsWith("POST /endpoint/key/events ", Encoding.ASCII.GetString(keyClient.GetNextRequest()));
                RequestDescriptor request = (RequestDescriptor)Call(provisioner, "parseRequest", Encoding.ASCII.GetBytes(
                    "put events HTTP/1.1\r\nHost: key\r\nX-Dup: 1\r\nX-Dup:  2 \r\nContent-Length: 9\r\nConnection: close\r\n: none\r\n\r\n"));
                Assert.Equal("put", request.method);
                Assert.Equal("/events", request.Path);
                Assert.Equal(new Dictionary<string, string> { { "x-dup", "2" } }, request.headers);
                Assert.Equal(8 + 3 * 8, request.data.Length);
                Assert.Equal(3, new ConfigRecord(request.data).EventCount);
                Exception bad = Assert.ThrowsAny<Exception>(() => Call(provisioner, "parseRequest", Encoding.ASCII.GetBytes("no request line\r\n")));
                Assert.Equal("Unable to parse request method and URI", bad.Message);

                RawHttpResponse events = new RawHttpResponse { httpStatus = 200, httpStatusText = "OK", data = new byte[5000] };
                events.headers["Content-Length"] = "1";
                events.headers["Connection"] = "close";
                byte[] next = (byte[])Call(provisioner, "pushResponseToKeyAndReadNextRequest", events);
                Assert.StartsWith("GET /endpoint/key/config ", Encoding.ASCII.GetString(next));

                RawHttpResponse config = new RawHttpResponse { httpStatus = 200, httpStatusText = "OK" };
                config.data = Encoding.UTF8.GetBytes("{\"account\": 4242, \"pad\": \"" + new string('x', 4200) + "\"}");
                Assert.Empty((byte[])Call(provisioner, "pushResponseToKeyAndReadNextRequest", config));
                Assert.Equal(4242, keyClient.GetAccountNumber());
            }
            finally
            {
                Devices.None();
            }
        }

        [Fact]
        public void DenyingPlansThrowTheirMessageAndOthersPass()
        {
            string Denial(string code)
            {
                try
                {
                    new KeyPlan { PlanCodes = new[] { code, "CONFIGURE" } }.ThrowIfDenied();
                    return null;
                }
                catch (UserFacingException e)
                {
                    return e.Message;
                }
            }
            Assert.Equal("The account is disabled.", Denial("DENY_ACCOUNT_DISABLED"));
            Assert.Equal("The account was not found on the server.", Denial("DENY_ACCOUNT_NOT_FOUND"));
            Assert.Equal("The server denied the key: KEY_LOST", Denial("DENY_KEY_LOST"));
            Assert.Null(Denial("CONFIGURE"));
        }
    }
}
