/*
 * Drives three fingerprint-sensor classes, ZkSensor, SensorSuprema and SensorSilkId, against
 * module objects over loopback TCP and serial, plus a Clock that hands its line to a module, and
 * parses module replies and image bytes offline. Templates come from Template, whose first byte
 * equals its seed. Tests find which template a module stored by reading
 * module.Users[id][index][0]. Each module object also exposes what it holds, such as Finger (the
 * template a scan sees), Parameters, Clock, Enabled and the Waiting signal. Shared helpers run the
 * same checks on more than one module kind, and each test builds and disposes its own module.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Devices.Sensor;
using TorleTor;
using TorleTor.Enum;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test owns its module and link, so tests share no state.
    /// </summary>
    public class SensorTests
    {
        /// <summary>
        /// Opens a TCP link to the port the module listens on.
        /// </summary>
        private static Connection Link(SensorModule module)
        {
            return ConnectionFactory.CreateTCPIPConnection("127.0.0.1", module.ListenTcp(), 0, 2000, 1000, 10);
        }

        /// <summary>
        /// Byte i is seed + i, wrapping past 255, so Template(2, 3) is {2, 3, 4}. The default
        /// length is 1664; the Suprema tests pass 384.
        /// </summary>
        private static byte[] Template(byte seed, int length = 1664)
        {
            return Enumerable.Range(0, length).Select(i => (byte)(seed + i)).ToArray();
        }

        private static ZkSensor Zk(ZkModule module)
        {
            // A ZK sensor only needs Connect. The Suprema helper below also calls Prepare.
            var sensor = new ZkSensor(Link(module), ProtocolType.Zk);
            sensor.Connect();
            return sensor;
        }

        /// <summary>A scan that no finger answers, cancelled from another thread.</summary>
        private static void CancelWhileWaiting(Sensor sensor, SensorModule module, Func<Sensor, SensorRecord> scan)
        {
            // The scan blocks until a finger or a cancel arrives, so it runs on a worker thread.
            var waiting = System.Threading.Tasks.Task.Run(() => scan(sensor));
            // Waits up to 10 s for the module to report a pending scan. Cancelling before the scan
            // reaches the module would leave nothing to cancel.
            Assert.True(module.Waiting.Wait(10000));
            sensor.CancelOperation();
            // Task.Wait wraps the failure in an AggregateException. The inner one is rethrown so
            // Assert.Throws sees the TorleTor cancel exception, not the System one.
            Assert.Throws<TorleTor.OperationCanceledException>(() =>
            {
                try { waiting.Wait(); }
                catch (AggregateException e) { throw e.InnerException; }
            });
        }

        /// <summary>On a ZK or SilkID module: user 3 holds two fingers, the second on the sensor.</summary>
        private static void IdentifiesAndVerifies(Sensor sensor, SensorModule module)
        {
            // Add_New creates user 3. Check_ID adds a second template to that existing ID at index
            // 1.
            sensor.EnrollByTemplate(3, Template(1), EnrollOptions.Add_New);
            sensor.EnrollByTemplate(3, Template(2), EnrollOptions.Check_ID);
            // The sensor now sees the second template, so every scan below matches user 3 through
            // its second finger.
            module.Finger = Template(2);
            Assert.Equal(3, sensor.Identify().Param);
            Assert.Equal(ScanState.Success, sensor.Verify(3).ScanState);
            // User 4 was never enrolled, so verifying it gives Not_Found, not Not_Matched.
            Assert.Equal(ScanState.Not_Found, sensor.Verify(4).ScanState);
            Assert.Equal(1, sensor.VerifybyTemplate(3, Template(2)).Size);
            // A template held by no one gives Not_Matched for an existing user.
            Assert.Equal(ScanState.Not_Matched, sensor.VerifybyTemplate(3, Template(9)).ScanState);
        }

        /// <summary>On a ZK or SilkID module: users 300 (two fingers) and 5 (one), read back with their counts.</summary>
        private static void ListsUsersAndCounts(Sensor sensor)
        {
            Assert.True(sensor.IsEmpty());
            sensor.EnrollByTemplate(300, Template(1), EnrollOptions.Add_New);
            sensor.EnrollByTemplate(300, Template(2), EnrollOptions.Check_ID);
            sensor.EnrollByTemplate(5, Template(3), EnrollOptions.Add_New);
            Assert.Equal(ScanState.Success, sensor.ReadAllUsers(out var users).ScanState);
            // Users come back in ID order, 5 before 300, whatever the enrollment order, each with
            // its template count.
            Assert.Equal(new[] { "5:1", "300:2" }, users.Select(u => u.UserId + ":" + u.TemplateCount));
            // 3 templates enrolled and 97 free. The two counts add up to 100 on both modules that
            // run this helper.
            Assert.Equal(new[] { 2, 3, 97 }, new[] { sensor.GetUserTemplatesCount(300), sensor.GetEnrolledFingerprintTemplatesCount(),
                sensor.GetAvailableFingerprintTemplatesCount() });
            Assert.False(sensor.IsEmpty());
        }

        /// <summary>The settings that the Suprema and SilkID modules keep alike, each written and read back.</summary>
        private static void KeepsSettings(Sensor sensor)
        {
            // All five settings are written before any is read, so each read also shows that later
            // writes left the earlier ones unchanged.
            Assert.True(sensor.SetFastMode(FastMode.FastMode3));
            Assert.True(sensor.SetEnrollDisplacementMode(EnrollDisplacementMode.Above1mmAway2));
            Assert.True(sensor.SetFreeScanDelaytMode(FreeScanDelayMode.Delay2Second));
            Assert.True(sensor.SetMatchingTimeoutMode(MatchingTimeoutMode.For5Second));
            Assert.True(sensor.SetLighteningCondition(LighteningCondition.Indoor));
            Assert.Equal(FastMode.FastMode3, sensor.GetFastMode());
            Assert.Equal(EnrollDisplacementMode.Above1mmAway2, sensor.GetEnrollDisplacementMode());
            Assert.Equal(FreeScanDelayMode.Delay2Second, sensor.GetFreeScanDelayMode());
            Assert.Equal(MatchingTimeoutMode.For5Second, sensor.GetMatchingTimeoutMode());
            Assert.Equal(LighteningCondition.Indoor, sensor.GetLighteningCondition());
        }

        /// <summary>
        /// Prepare, enable, restart, baud rate, command cancel, and cancelling a pending Identify.
        /// </summary>
        [Fact]
        public void ZkLinkAndModuleControl()
        {
            using (var module = new ZkModule())
            {
                var sensor = Zk(module);
                // After Prepare the module is disabled, and Enable turns it on.
                sensor.Prepare();
                Assert.False(module.Enabled);
                Assert.Equal(ScanState.Success, sensor.Enable().ScanState);
                Assert.True(module.Enabled);
                Assert.False(sensor.IsBusy());
                sensor.Restart();
                // The module keeps 57600 baud after the restart.
                Assert.Equal(57600, sensor.GetBaudRate());
                Assert.Equal(ScanState.Success, sensor.CancelCommand().ScanState);
                CancelWhileWaiting(sensor, module, s => s.Identify());
            }
        }

        /// <summary>
        /// Enrollment by one and two scans, by template, by extended template and by image. Each
        /// user's stored template shows which input it came from.
        /// </summary>
        [Fact]
        public void ZkEnrollsByScanTemplateAndImage()
        {
            using (var module = new ZkModule())
            {
                var sensor = Zk(module);
                var prompts = 0;
                // Counts every progress event raised during the scans.
                sensor.ProgressChanged += (o, e) => prompts++;
                module.Finger = Template(1);
                Assert.True(sensor.SetEnrollMode(SensorEnrollMode.OneTime));
                Assert.Equal(ScanState.Success, sensor.EnrollByScan(9, EnrollOptions.Add_New).ScanState);
                // Two-scan mode. The two enrollments together raise at least 3 progress events.
                Assert.True(sensor.SetEnrollMode(SensorEnrollMode.TwoTime));
                var record = sensor.EnrollByScan(5, EnrollOptions.Add_New);
                Assert.Equal(new[] { (int)ScanState.Success, 5 }, new[] { (int)record.ScanState, record.Param });
                Assert.True(prompts >= 3);
                // Reusing ID 5 with Add_New is refused as Exist_ID.
                Assert.Equal(ScanState.Exist_ID, sensor.EnrollByScan(5, EnrollOptions.Add_New).ScanState);
                Assert.Equal(ScanState.Success, sensor.EnrollByTemplate(6, Template(2), EnrollOptions.Add_New).ScanState);
                Assert.Equal(ScanState.Success, sensor.EnrollByTemplateEx(7, Template(3), EnrollOptions.Add_New).ScanState);
                // The module's image of Template(4) is turned into a bitmap and enrolled as Gray,
                // and the module derives a template beginning with 4 from it.
                using (var bitmap = Sensor.ConvertToBitmap(SensorModule.ImageOf(Template(4))))
                    Assert.Equal(8, sensor.EnrollByImage(8, EnrollOptions.Add_New, bitmap, ImageFormat.Gray).Param);
                // The first byte of each user's first template equals the seed fed in: scan 1,
                // template 2, extended 3, image 4.
                Assert.Equal(new[] { 1, 2, 3, 4 }, new[] { 5, 6, 7, 8 }.Select(id => (int)module.Users[id][0][0]));
            }
        }

        [Fact]
        public void ZkIdentifiesAndVerifies()
        {
            using (var module = new ZkModule())
            {
                var sensor = Zk(module);
                IdentifiesAndVerifies(sensor, module);
                // The scanned template is user 3's second finger, index 1.
                Assert.Equal(1, sensor.GetFingerPrintIndex(3, Template(2)));
            }
        }

        [Fact]
        public void ZkDeletes()
        {
            using (var module = new ZkModule())
            {
                var sensor = Zk(module);
                // Users 1 to 4 each get their own template, and user 1 also gets Template(9) at
                // index 1.
                for (byte id = 1; id <= 4; id++)
                    sensor.EnrollByTemplate(id, Template(id), EnrollOptions.Add_New);
                sensor.EnrollByTemplate(1, Template(9), EnrollOptions.Check_ID);
                module.Finger = Template(2);
                // DeleteByScan removes whichever user matches the scanned finger, here user 2, and
                // reports the ID in Param.
                Assert.Equal(2, sensor.DeleteByScan().Param);
                Assert.Equal(ScanState.Success, sensor.DeleteByID(3).ScanState);
                // A second delete of the same ID gives Not_Found.
                Assert.Equal(ScanState.Not_Found, sensor.DeleteByID(3).ScanState);
                Assert.Equal(ScanState.Success, sensor.DeleteTemplate(1, Template(9)).ScanState);
                // Deleting by template removes only the matching index. User 1 keeps index 0, and
                // the remaining index is not renumbered.
                Assert.Equal(new[] { 0 }, module.Users[1].Keys);
                Assert.Equal(ScanState.Success, sensor.DeleteTemplate(1, 0).ScanState);
                // Removing user 1's last template removes the user, which leaves only user 4.
                Assert.Equal(new[] { 4 }, module.Users.Keys);
                Assert.Equal(ScanState.Success, sensor.DeleteAllTemplates().ScanState);
                // On the ZK module, DeleteAllTemplates keeps user 4 with no templates. On the
                // Suprema module the users go too.
                Assert.Empty(module.Users[4]);
                Assert.Equal(ScanState.Success, sensor.DeleteAllUsers().ScanState);
                Assert.Empty(module.Users);
                // DeleteDb reports through the ZK-specific state.
                Assert.Equal(ScanStateZk.Success, sensor.DeleteDb().ScanStateZk);
            }
        }

        [Fact]
        public void ZkListsUsersAndCounts()
        {
            using (var module = new ZkModule())
            {
                var sensor = Zk(module);
                ListsUsersAndCounts(sensor);
                // GetUserIDList gives one entry per template, with SubID counting from 0.
                // GetUserIDs gives each user once.
                Assert.Equal(new[] { "5/0", "300/0", "300/1" }, sensor.GetUserIDList().Select(u => u.UserId + "/" + u.SubID));
                Assert.Equal(new[] { 5, 300 }, sensor.GetUserIDs());
                Assert.Equal(2, sensor.GetNumberOfRegisteredUsers());
            }
        }

        [Fact]
        public void ZkDownloadsTemplatesAndImages()
        {
            using (var module = new ZkModule())
            {
                var sensor = Zk(module);
                sensor.EnrollByTemplate(2, Template(1), EnrollOptions.Add_New);
                sensor.EnrollByTemplate(2, Template(2), EnrollOptions.Check_ID);
                // On the ZK module, GetUserTemplates is asserted to return a single template, the
                // first, although user 2 has two.
                Assert.Equal(Template(1), sensor.GetUserTemplates(2).Single());
                Assert.Equal(Template(2), sensor.GetUserTemplate(2, 1));
                Assert.Equal(Template(2), sensor.GetTemplateEx(2, 1));
                // A 5000-byte template is placed straight into the module, longer than the 1664
                // default, and it comes back whole.
                module.Users[4] = new SortedDictionary<int, byte[]> { [0] = Template(4, 5000) };
                Assert.Equal(Template(4, 5000), sensor.GetUserTemplate(4, 0));
                // Before any scan there is no image, and the call returns null.
                Assert.Null(sensor.GetFingerPrintImage());
                module.Finger = Template(3);
                // ScanImage returns the module's image of the finger, and GetFingerPrintImage then
                // returns that same image.
                var image = sensor.ScanImage();
                Assert.Equal(SensorModule.ImageOf(Template(3)), image);
                Assert.Equal(image, sensor.GetFingerPrintImage());
            }
        }

        [Fact]
        public void ZkModuleSettings()
        {
            using (var module = new ZkModule())
            {
                var sensor = Zk(module);
                Assert.True(sensor.SetEnrollMode(SensorEnrollMode.OneTime));
                Assert.Equal(SensorEnrollMode.OneTime, sensor.GetEnrollMode());
                Assert.True(sensor.SetImageFormat(ImageFormat.Binary));
                Assert.Equal(ImageFormat.Binary, sensor.GetImageFormat());
                Assert.True(sensor.SetUserInputTimeout(5));
                // A timeout of 21 is refused, and the module keeps the 5 that was accepted first,
                // stored as the character '5' in parameter 98.
                Assert.False(sensor.SetUserInputTimeout(21));
                Assert.Equal('5', module.Parameters[98]);
                Assert.Equal(ScanState.Success, sensor.SaveSystemParameters());
                Assert.Equal(ScanState.Success, sensor.ResetConfigs().ScanState);
                // ResetConfigs sets the image format back to Gray, undoing the Binary set above.
                Assert.Equal(ImageFormat.Gray, sensor.GetImageFormat());
            }
        }

        [Fact]
        public void ZkSetsModuleClock()
        {
            using (var module = new ZkModule())
            {
                Assert.True(Zk(module).SetDateTime(new DateTime(2005, 3, 12, 10, 20, 30)));
                // The module's clock must land within 60 s after the time sent.
                Assert.InRange((module.Clock - new DateTime(2005, 3, 12, 10, 20, 30)).TotalSeconds, 0, 60);
            }
        }

        private static SensorSuprema Suprema(SupremaModule module)
        {
            var sensor = new SensorSuprema(Link(module), ProtocolType.Suprema);
            sensor.Connect();
            // Prepare runs before any test, and it is after Prepare that SensorVersion and
            // SensorType are read.
            sensor.Prepare();
            return sensor;
        }

        [Fact]
        public void SupremaLinkAndModuleControl()
        {
            using (var module = new SupremaModule())
            {
                var sensor = Suprema(module);
                Assert.Equal("SFM3000 V1.8", sensor.SensorVersion);
                Assert.Equal(SensorType.OpticalFingerprintSensor, sensor.SensorType);
                Assert.False(sensor.IsBusy());
                sensor.Restart();
                Assert.Equal(ScanState.Success, sensor.Disable().ScanState);
                Assert.Equal(ScanState.Success, sensor.Enable().ScanState);
                Assert.Equal(ScanState.Success, sensor.CancelCommand().ScanState);
                // A Verify left waiting for a finger is cancelled, just as Identify is on the ZK
                // module.
                CancelWhileWaiting(sensor, module, s => s.Verify(1));
            }
        }

        [Fact]
        public void SupremaEnrollsByScanTemplateAndImage()
        {
            using (var module = new SupremaModule())
            {
                var sensor = Suprema(module);
                var steps = new System.Collections.Generic.List<int>();
                // Only events whose UserState is a ScanState are kept. The scan reports them at 50
                // and then 100 percent.
                sensor.ProgressChanged += (o, e) => { if (e.UserState is ScanState) steps.Add(e.ProgressPercentage); };
                module.Finger = Template(1, 384);
                var record = sensor.EnrollByScan(12, EnrollOptions.Add_New);
                Assert.Equal(new[] { (int)ScanState.Success, 12 }, new[] { (int)record.ScanState, (int)record.ID });
                Assert.Equal(new[] { 50, 100 }, steps);
                // With Auto_ID and ID 0, the module picks the ID itself and returns 1.
                Assert.Equal(1L, sensor.EnrollByScan(0, EnrollOptions.Auto_ID).ID);
                Assert.Equal(ScanState.Success, sensor.EnrollByTemplate(20, Template(2, 384), EnrollOptions.Add_New).ScanState);
                using (var bitmap = Sensor.ConvertToBitmap(SensorModule.ImageOf(Template(3, 384))))
                    Assert.Equal(21L, sensor.EnrollByImage(21, EnrollOptions.Add_New, bitmap, ImageFormat.Gray).ID);
                // Users 1 and 12 both came from scans of Template(1), so both begin with 1.
                Assert.Equal(new[] { 1, 1, 2, 3 }, new[] { 1, 12, 20, 21 }.Select(id => (int)module.Users[id][0][0]));
            }
        }

        [Fact]
        public void SupremaIdentifiesAndVerifies()
        {
            using (var module = new SupremaModule())
            {
                var sensor = Suprema(module);
                sensor.EnrollByTemplate(15, Template(1, 384), EnrollOptions.Add_New);
                sensor.EnrollByTemplate(15, Template(2, 384), EnrollOptions.Check_ID);
                module.Finger = Template(2, 384);
                // The Suprema module returns the matched user in ID, where ZK and SilkID return it
                // in Param.
                Assert.Equal(15L, sensor.Identify().ID);
                Assert.Equal(ScanState.Success, sensor.Verify(15).ScanState);
                Assert.Equal(ScanState.Not_Found, sensor.Verify(16).ScanState);
                Assert.Equal(1, sensor.VerifybyTemplate(15, Template(2, 384)).Size);
                Assert.Equal(ScanState.Not_Matched, sensor.VerifybyTemplate(15, Template(9, 384)).ScanState);
                Assert.True(sensor.SetUserInputTimeout(1));
                module.Finger = null;
                // With a 1 s input timeout and no finger, Identify returns Time_Out instead of
                // blocking.
                Assert.Equal(ScanState.Time_Out, sensor.Identify().ScanState);
            }
        }

        [Fact]
        public void SupremaDeletes()
        {
            using (var module = new SupremaModule())
            {
                var sensor = Suprema(module);
                // Users 10, 11, 12 and 18 each get their own template, and user 10 also gets
                // Template(9).
                foreach (byte id in new byte[] { 10, 11, 12, 18 })
                    sensor.EnrollByTemplate(id, Template(id, 384), EnrollOptions.Add_New);
                sensor.EnrollByTemplate(10, Template(9, 384), EnrollOptions.Check_ID);
                module.Finger = Template(11, 384);
                Assert.Equal(11L, sensor.DeleteByScan().ID);
                Assert.Equal(ScanState.Success, sensor.DeleteByID(12).ScanState);
                // The scan removed 11 and the ID delete removed 12, which leaves 10 and 18.
                Assert.Equal(new[] { 10, 18 }, module.Users.Keys);
                Assert.Equal(ScanState.Success, sensor.DeleteTemplate(10, Template(9, 384)).ScanState);
                Assert.Equal(new[] { 0 }, module.Users[10].Keys);
                Assert.Equal(ScanState.Success, sensor.DeleteTemplate(10, 0).ScanState);
                Assert.Equal(ScanState.Success, sensor.DeleteAllTemplates().ScanState);
                // Unlike ZK, removing all templates also removes the users, so Users is empty.
                Assert.Empty(module.Users);
            }
        }

        [Fact]
        public void SupremaListsUsersAndCounts()
        {
            using (var module = new SupremaModule())
            {
                var sensor = Suprema(module);
                Assert.True(sensor.IsEmpty());
                sensor.EnrollByTemplate(30, Template(1, 384), EnrollOptions.Add_New);
                sensor.EnrollByTemplate(30, Template(2, 384), EnrollOptions.Check_ID);
                sensor.EnrollByTemplate(4, Template(3, 384), EnrollOptions.Add_New);
                Assert.Equal(new[] { "4/0", "30/0", "30/1" }, sensor.GetUserIDList().Select(u => u.UserId + "/" + u.SubID));
                // The out list has one entry per template, which is why 30 appears twice.
                Assert.True(sensor.GetUserIdListAsync(out var users));
                Assert.Equal(new[] { 4, 30, 30 }, users.Select(u => u.UserId));
                // An unknown user reports 0 templates rather than failing.
                Assert.Equal(new[] { 2, 0 }, new[] { sensor.GetUserTemplatesCount(30), sensor.GetUserTemplatesCount(31) });
                Assert.Equal(new[] { 3, 97 }, new[] { sensor.GetEnrolledFingerprintTemplatesCount(), sensor.GetAvailableFingerprintTemplatesCount() });
                Assert.False(sensor.IsEmpty());
            }
        }

        [Fact]
        public void SupremaDownloadsTemplatesAndImages()
        {
            using (var module = new SupremaModule())
            {
                var sensor = Suprema(module);
                sensor.EnrollByTemplate(2, Template(1, 384), EnrollOptions.Add_New);
                sensor.EnrollByTemplate(2, Template(2, 384), EnrollOptions.Check_ID);
                Assert.Equal(new[] { Template(1, 384), Template(2, 384) }, sensor.GetUserTemplates(2));
                module.DamageNextPacket = true;
                // The module spoils the next reply packet. The read still returns the right
                // template, and the flag is cleared, which shows the spoiled packet was sent.
                Assert.Equal(Template(2, 384), sensor.GetUserTemplate(2, 1));
                Assert.False(module.DamageNextPacket);
                module.Finger = Template(1, 384);
                sensor.Identify();
                // After Identify, the image of the scanned finger can be downloaded.
                Assert.Equal(SensorModule.ImageOf(Template(1, 384)), sensor.GetFingerPrintImage());
            }
        }

        [Fact]
        public void SupremaModuleSettings()
        {
            using (var module = new SupremaModule())
            {
                var sensor = Suprema(module);
                KeepsSettings(sensor);
                Assert.True(sensor.SetRotateImage(RotateImageMode.UpsideDownImage));
                Assert.True(sensor.SetEnrollMode(SensorEnrollMode.TwoTimeWith2Request));
                Assert.Equal(RotateImageMode.UpsideDownImage, sensor.GetRotateImageMode());
                Assert.Equal(SensorEnrollMode.TwoTimeWith2Request, sensor.GetEnrollMode());
                Assert.True(sensor.SetRotation(40));
                // SetRotation(40) is stored in the module as 0x33 in parameter 120.
                Assert.Equal(0x33, module.Parameters[120]);
                sensor.IsFreeScan = true;
                sensor.ImageFormat = ImageFormat.Gray4Bit;
                // The two properties take effect only through ApplySettings, which the reads then
                // confirm.
                sensor.ApplySettings();
                Assert.True(sensor.GetFreeScanState());
                Assert.Equal(ImageFormat.Gray4Bit, sensor.GetImageFormat());
                module.Finger = Template(1, 384);
                // Enrollment still succeeds in the two-request mode set above.
                Assert.Equal(ScanState.Success, sensor.EnrollByScan(3, EnrollOptions.Add_New).ScanState);
            }
        }

        private static SensorSilkId SilkId(SilkIdModule module)
        {
            var sensor = new SensorSilkId(Link(module), ProtocolType.SilkId);
            sensor.Connect();
            return sensor;
        }

        [Fact]
        public void SilkIdLinkAndModuleControl()
        {
            using (var module = new SilkIdModule())
            {
                var sensor = SilkId(module);
                Assert.Equal("V100", sensor.SensorVersion);
                Assert.Equal(SensorType.OpticalFingerprintSensor, sensor.SensorType);
                Assert.False(sensor.IsBusy());
                Assert.Equal(ScanState.Success, sensor.Disable().ScanState);
                // Disable is visible on the module itself.
                Assert.False(module.Enabled);
                Assert.Equal(ScanState.Success, sensor.Enable().ScanState);
                sensor.Restart();
                Assert.Equal(57600, sensor.GetBaudRate());
                Assert.Equal(ScanState.Success, sensor.CancelCommand().ScanState);
                sensor.Disconnect();
                // Disconnect clears Connected.
                Assert.False(sensor.Connected);
            }
        }

        [Fact]
        public void SilkIdEnrollsByScanTemplateAndImage()
        {
            using (var module = new SilkIdModule())
            {
                var sensor = SilkId(module);
                module.Finger = Template(1);
                var record = sensor.EnrollByScan(5, EnrollOptions.Add_New);
                Assert.Equal(new[] { (int)ScanState.Success, 5 }, new[] { (int)record.ScanState, record.Param });
                Assert.Equal(ScanState.Exist_ID, sensor.EnrollByScan(5, EnrollOptions.Add_New).ScanState);
                Assert.Equal(ScanState.Success, sensor.EnrollByTemplate(6, Template(2), EnrollOptions.Add_New).ScanState);
                // Check_Finger refuses a new ID whose template user 6 already holds.
                Assert.Equal(ScanState.Exist_Finger, sensor.EnrollByTemplate(7, Template(2), EnrollOptions.Check_Finger).ScanState);
                using (var bitmap = new Bitmap(10, 11))
                {
                    // Two segments, the last one short: its reply is the enroll's.
                    bitmap.SetPixel(0, 0, Color.FromArgb(7, 7, 7));
                    // A 10x11 bitmap is 110 pixels. Pixel (0,0) has gray level 7, and the module
                    // derives a template beginning with 7, as checked below.
                    Assert.Equal(8, sensor.EnrollByImage(8, EnrollOptions.Add_New, bitmap, ImageFormat.Gray).Param);
                    // Users 5, 6 and 8 hold one template each.
                    Assert.Equal(3, sensor.GetEnrolledFingerprintTemplatesCount());
                }
                Assert.Equal(new[] { 1, 2, 7 }, new[] { 5, 6, 8 }.Select(id => (int)module.Users[id][0][0]));
                // An id above 16 bits whose bit 15 is set.
                Assert.Equal(ScanState.Success, sensor.EnrollByTemplate(0x18006, Template(4), EnrollOptions.Add_New).ScanState);
                // The full ID is the key in the module, so it is not cut to 16 bits.
                Assert.Equal(4, module.Users[0x18006][0][0]);
                using (var prompt = new System.Windows.Forms.Label())
                {
                    // CreateControl gives the label a handle before the scan updates its text.
                    prompt.CreateControl();
                    module.Finger = Template(9);
                    Assert.Equal(9, sensor.EnrollByScan(9, EnrollOptions.Add_New, prompt).Param);
                    // After the scan, the label holds the last prompt shown, the one for the
                    // second step.
                    Assert.StartsWith("مرحله 2", prompt.Text);
                }
            }
        }

        [Fact]
        public void SilkIdIdentifiesAndVerifies()
        {
            using (var module = new SilkIdModule())
            {
                IdentifiesAndVerifies(SilkId(module), module);
            }
        }

        [Fact]
        public void SilkIdDeletes()
        {
            using (var module = new SilkIdModule())
            {
                var sensor = SilkId(module);
                // Users 1 to 5 each get their own template, and user 1 also gets Template(9).
                for (byte id = 1; id <= 5; id++)
                    sensor.EnrollByTemplate(id, Template(id), EnrollOptions.Add_New);
                sensor.EnrollByTemplate(1, Template(9), EnrollOptions.Check_ID);
                module.Finger = Template(2);
                Assert.Equal(2, sensor.DeleteByScan().Param);
                Assert.Equal(ScanState.Success, sensor.DeleteByID(3).ScanState);
                Assert.Equal(ScanState.Success, sensor.DeleteTemplate(1, Template(9)).ScanState);
                Assert.Equal(new[] { 0 }, module.Users[1].Keys);
                Assert.Equal(ScanState.Success, sensor.DeleteTemplate(1, 0).ScanState);
                // DeleteAllUserTemplates removes user 4 entirely, which leaves only user 5.
                Assert.Equal(ScanState.Success, sensor.DeleteAllUserTemplates(4).ScanState);
                Assert.Equal(new[] { 5 }, module.Users.Keys);
                Assert.Equal(ScanState.Success, sensor.DeleteAllTemplates().ScanState);
                Assert.Empty(module.Users);
                // These delete calls still succeed on an already empty store.
                Assert.Equal(ScanState.Success, sensor.DeleteAllUsers().ScanState);
                Assert.True(sensor.DeleteDatabase());
                Assert.Equal(ScanState.Success, sensor.DeleteDb().ScanState);
            }
        }

        [Fact]
        public void SilkIdListsUsersAndCounts()
        {
            using (var module = new SilkIdModule())
            {
                var sensor = SilkId(module);
                ListsUsersAndCounts(sensor);
                // ReadUser numbers a user's fingers from 1, while the ZK ID list numbers them from
                // 0.
                Assert.Equal(new[] { 1, 2 }, sensor.ReadUser(300, out var data).SubIds);
                Assert.Equal(0, sensor.GetUserTemplatesCount(999));
                // ReadUserCount counts users, not templates: 2.
                Assert.Equal(2, sensor.ReadUserCount());
                Assert.Equal(new[] { "5:1", "300:2" }, sensor.GetUserIDList().Select(u => u.UserId + ":" + u.TemplateCount));
            }
        }

        [Fact]
        public void SilkIdDownloadsTemplatesAndImages()
        {
            using (var module = new SilkIdModule())
            {
                var sensor = SilkId(module);
                sensor.EnrollByTemplate(2, Template(1), EnrollOptions.Add_New);
                sensor.EnrollByTemplate(2, Template(2), EnrollOptions.Check_ID);
                sensor.EnrollByTemplate(4, Template(3), EnrollOptions.Add_New);
                Assert.Equal(ScanState.Success, sensor.GetUserAllTemplates(2, out var templates).ScanState);
                Assert.Equal(new[] { Template(1), Template(2) }, templates);
                Assert.Equal(ScanState.Success, sensor.ReadTemplateDataBase(out var dataBase).ScanState);
                // The template database is every template joined in user order, then index order:
                // user 2's two, then user 4's.
                Assert.Equal(Template(1).Concat(Template(2)).Concat(Template(3)), dataBase);
                Assert.Equal(Template(2), sensor.GetTemplateEx(2, 1));
                Assert.Equal(Template(1), sensor.GetUserTemplate(2, 0));
                module.Finger = Template(5);
                Assert.Equal(SensorModule.ImageOf(Template(5)), sensor.ScanImage());
            }
        }

        [Fact]
        public void SilkIdModuleSettings()
        {
            using (var module = new SilkIdModule())
            {
                var sensor = SilkId(module);
                KeepsSettings(sensor);
                Assert.True(sensor.SetEnrollMode(SensorEnrollMode.OneTime));
                Assert.True(sensor.SetUserInputTimeout(5));
                Assert.Equal(ScanStateZk.Success, sensor.WriteTemplateFormat(ZkTemplateFormat.Ansi378));
                Assert.Equal(SensorEnrollMode.OneTime, sensor.GetEnrollMode());
                // The timeout reads back as the character '5', in the same form the ZK module
                // stores it.
                Assert.Equal('5', sensor.ReadSID_TIMEOUT());
                Assert.Equal(ZkTemplateFormat.Ansi378, sensor.ReadTemplateFormat());
                Assert.Equal(ScanState.Success, sensor.SaveSystemParameters());
            }
        }

        [Fact]
        public void SilkIdModuleClock()
        {
            using (var module = new SilkIdModule())
            {
                var sensor = SilkId(module);
                module.Clock = new DateTime(2025, 3, 12, 10, 20, 30);
                // The module's clock is set directly and read back through the sensor.
                Assert.InRange((sensor.GetDateTime() - new DateTime(2025, 3, 12, 10, 20, 30)).TotalSeconds, 0, 60);
                var now = DateTime.Now;
                // SetDateTime with no argument sends the current time. now is taken before the
                // call, and the -2 s bound allows for time cut to whole seconds.
                Assert.True(sensor.SetDateTime());
                Assert.InRange((sensor.GetDateTime() - now).TotalSeconds, -2, 60);
                Assert.True(sensor.SetDateTime(new DateTime(2005, 3, 4, 5, 6, 7)));
                Assert.InRange((sensor.GetDateTime() - new DateTime(2005, 3, 4, 5, 6, 7)).TotalSeconds, 0, 60);
            }
        }

        [Fact]
        public void SilkIdFirmwareAndStorageFiles()
        {
            using (var module = new SilkIdModule())
            {
                var sensor = SilkId(module);
                var firmware = Template(7, 1200);
                // Passes null as the second argument. The module must end up holding the 1200
                // bytes unchanged.
                Assert.True(sensor.UpdateFirmeWare(firmware, null));
                Assert.Equal(firmware, module.Firmware);
                Assert.True(sensor.UploadUserStorageFile());
                Assert.True(sensor.DownloadUserStorageFile());
                Assert.True(sensor.DownloadTemplateStorageFile());
            }
        }

        private static Connection SerialLink(SensorModule module)
        {
            // A serial link at 57600 baud, no parity, on the port the module opened.
            return ConnectionFactory.CreateSerialConnection(module.OpenSerial().PortNumber, 57600, System.IO.Ports.Parity.None, 2000, 1000, 50);
        }

        [Fact]
        public void SupremaOverSerial()
        {
            using (var module = new SupremaModule())
            {
                var sensor = new SensorSuprema(SerialLink(module), ProtocolType.Suprema);
                try
                {
                    // Connect is inside try, so the finally closes the port even when Connect
                    // fails.
                    sensor.Connect();
                    sensor.EnrollByTemplate(2, Template(1, 384), EnrollOptions.Add_New);
                    sensor.EnrollByTemplate(2, Template(2, 384), EnrollOptions.Check_ID);
                    Assert.Equal(new[] { Template(1, 384), Template(2, 384) }, sensor.GetUserTemplates(2));
                    Assert.Null(sensor.GetFingerPrintImage());
                    // SetBaudRate writes 0x33 to parameter 113 and also moves the link itself to
                    // 38400, so later commands still reach the module.
                    Assert.True(sensor.SetBaudRate(38400));
                    Assert.Equal(0x33, module.Parameters[113]);
                    Assert.Equal(38400, sensor.Connection.BaudRate);
                    // FindBaudRate is asserted to give 57600, the rate the link was opened at.
                    Assert.Equal(57600, sensor.FindBaudRate());
                }
                finally { sensor.Disconnect(); }
            }
        }

        [Fact]
        public void ZkOverSerial()
        {
            using (var module = new ZkModule())
            {
                var sensor = new ZkSensor(SerialLink(module), ProtocolType.Zk);
                try
                {
                    sensor.Connect();
                    sensor.EnrollByTemplate(2, Template(1), EnrollOptions.Add_New);
                    Assert.Equal(Template(1), sensor.GetUserTemplates(2).Single());
                    Assert.True(sensor.SetBaudRate(19200));
                    Assert.Equal(19200, sensor.Connection.BaudRate);
                    Assert.Equal(57600, sensor.FindBaudRate());
                    // After FindBaudRate, GetBaudRate still reports the 19200 that was set.
                    Assert.Equal(19200, sensor.GetBaudRate());
                }
                finally { sensor.Disconnect(); }
            }
        }

        [Fact]
        public void SilkIdOverSerial()
        {
            using (var module = new SilkIdModule())
            {
                // SensorSilkId is given the link as a SerialConnection.
                var sensor = new SensorSilkId((SerialConnection)SerialLink(module), ProtocolType.SilkId);
                try
                {
                    sensor.Connect();
                    Assert.True(sensor.SetBaudRate(115200));
                    Assert.Equal(115200, sensor.GetBaudRate());
                    Assert.Equal(57600, sensor.FindBaudRate());
                }
                finally { sensor.Disconnect(); }
            }
        }

        /// <summary>
        /// Runs the line hand-over once with a Suprema module, which reports a version and uses
        /// 384-byte templates, and once with a ZK module, which reports none and uses 1664.
        /// </summary>
        [Fact]
        public void ClockHandsItsLineToTheModule()
        {
            using (var module = new SupremaModule())
                HandsItsLine(module, ProtocolType.Suprema, "SFM3000 V1.8", 384);
            using (var module = new ZkModule())
                HandsItsLine(module, ProtocolType.Zk, null, 1664);
        }

        /// <summary>The module handed between clock and PC, with a module of the kind given (and the version it reports): connect to it, enroll, hand it back, prepare it again.</summary>
        private static void HandsItsLine(SensorModule module, ProtocolType sensorType, string version, int templateLength)
        {
            // The SensorClock wraps the module, and its PcToFpm shows which side has the module's
            // line.
            using (var device = new SensorClock(module))
            {
                var clock = new Clock(ConnectionFactory.CreateTCPIPConnection("127.0.0.1", device.ListenTcp(), 0, 2000, 1000, 10),
                    ProtocolType.Hdlc, 1, 1, EncryptionMode.None, sensorType);
                try
                {
                    clock.Connect();
                    // ConnectToSensor gives the PC the line, and the module is then reached
                    // through clock.Sensor.
                    Assert.True(clock.ConnectToSensor());
                    Assert.True(device.PcToFpm);
                    Assert.Equal(version, clock.Sensor.SensorVersion);
                    Assert.Equal(ScanState.Success, clock.Sensor.EnrollByTemplate(12, Template(1, templateLength), EnrollOptions.Add_New).ScanState);
                    // DisconnectFromSensor gives the line back, and plain clock commands such as
                    // GetModel are answered again.
                    Assert.True(clock.DisconnectFromSensor());
                    Assert.False(device.PcToFpm);
                    Assert.Equal("ST-PRO", clock.GetModel());
                    // Switching to the PC and calling PrepareSensor shows that the template
                    // enrolled before the hand-back is still counted.
                    Assert.True(clock.SwitchFPMBetweenMainboardAndPC(true));
                    clock.PrepareSensor();
                    Assert.Equal(1, clock.Sensor.GetEnrolledFingerprintTemplatesCount());
                    Assert.True(clock.SwitchFPMBetweenMainboardAndPC(false));
                    // After switching back, the module holds the enrolled template under user 12,
                    // index 0.
                    Assert.Equal(Template(1, templateLength), module.Users[12][0]);
                }
                finally { clock.Disconnect(); }
            }
        }

        [Fact]
        public void ModuleRepliesParseOffline()
        {
            // Suprema: the param carries id 12 as decimal digits.
            var frame = new byte[] { 0x40, 0x11, 0x12, 0, 0, 0, 3, 0, 0, 0, 0x61, 0, 0x0A };
            // Parse takes a string, so the frame bytes are passed through code page 1252.
            var record = SensorRecord.Parse(Encoding.GetEncoding(1252).GetString(frame));
            // Param holds 0x12, which is 18. The ID is the same digits read as decimal, 12, and
            // Size is 3.
            Assert.Equal(new[] { 12, 0x12, 3 }, new[] { (int)record.ID, record.Param, record.Size });
            Assert.Equal(ScanState.Success, record.ScanState);
            // Five zero bytes are not a valid frame, so TryParse returns false.
            Assert.False(SensorRecord.TryParse(new byte[5], out record));

            // ZK: date in the param, time in the data after the frame; ZK's own codes convert.
            var zk = ZkSensorRecord.Parse(new byte[] { 0x70, 0x4B, 25, 3, 12, 0, 4, 0, 0, 0, 0x61, 0, 0x0A, 10, 20, 0, 30 });
            var culture = Thread.CurrentThread.CurrentCulture;
            // th-TH uses the Thai Buddhist calendar by default. The date checked after restoring
            // the culture shows that CalcDateTime does not follow the current culture's calendar.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("th-TH");
            try { zk.CalcDateTime(); }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
            Assert.Equal(new DateTime(2025, 3, 12, 10, 20, 30), zk.DateTime);
            // Param is 25 + 3×256 + 12×65536 = 787225, its first half is 25 + 768 = 793, and its
            // second half is 12.
            Assert.Equal(new long[] { 25 | 3 << 8 | 12 << 16, 25 | 3 << 8, 12 }, new[] { zk.Param, zk.ParamFirstHalf, zk.ParamSecondHalf });
            zk.ScanStateZk = ScanStateZk.Time_Out;
            // ZK's Time_Out maps to ScanState.Time_Out, and ToScanStateZk maps the other way.
            Assert.Equal(ScanState.Time_Out, zk.ConvertToSensorRecord().ScanState);
            Assert.Equal(ScanStateZk.Busy, ScanState.Busy.ToScanStateZk());

            // Packet header of a transfer: count, index, body size.
            var header = ZkSensorRecordEx.Parse(Encoding.GetEncoding(1252).GetString(new byte[] { 0x40, 0x84, 5, 1, 2, 0, 0, 2, 0, 0, 0, 0, 0x0A }));
            // The byte pairs read little-endian: 5,1 gives 261 packets, 2,0 gives index 2, and 0,2
            // gives a 512-byte body.
            Assert.Equal(new uint[] { 261, 2, 512 }, new uint[] { header.NumberOfDataPackets, header.Index, header.SizeOfDataBody });

            // Users: id, template count, one bit per finger.
            var user = new byte[SensorUserZk.Length];
            // Bytes 0x2C and 1 give ID 0x12C = 300, byte 3 is the count 2, and byte 4 = 5 = binary
            // 101 sets bits 0 and 2, which are fingers 1 and 3.
            user[0] = 0x2C; user[1] = 1; user[3] = 2; user[4] = 5;
            var users = SensorUserZk.GetUsers(user);
            Assert.Equal(300, users[0].UserId);
            Assert.Equal(2, users[0].TemplateCount);
            Assert.Equal(new[] { 1, 3 }, users[0].SubIds);
            // GetBytes writes the ID back into the first two bytes, as it was read.
            Assert.Equal(new byte[] { 0x2C, 1 }, new[] { users[0].GetBytes()[0], users[0].GetBytes()[1] });
            // A record of all zero bytes yields no user.
            Assert.Empty(SensorUserZk.GetUsersAsSensorUser(new byte[SensorUserZk.Length]));
        }

        [Fact]
        public void ImageBytesConvertToBitmap()
        {
            var image = new byte[30];
            // Only these bytes are nonzero. The header gives width 2, height 1 and the Gray format
            // asserted below, and the pixel at (1,0) takes 0x80 as its gray level.
            image[0] = 2; image[4] = 1; image[20] = 2;
            image[28] = 0x10; image[29] = 0x80;
            ImageFormat format;
            using (var bitmap = Sensor.ConvertToBitmap(image, out format))
            {
                Assert.Equal(ImageFormat.Gray, format);
                Assert.Equal(new Size(2, 1), bitmap.Size);
                Assert.Equal(Color.FromArgb(0x80, 0x80, 0x80).ToArgb(), bitmap.GetPixel(1, 0).ToArgb());
            }
            // Ten zero bytes make ConvertToBitmap throw InvalidSensorImageException.
            Assert.Throws<InvalidSensorImageException>(() => Sensor.ConvertToBitmap(new byte[10]));
        }
    }
}
