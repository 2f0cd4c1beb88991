// Stand-in for Windows Image Acquisition (WIA): the COM class WIA.CommonDialog and the device, item,
// property and image objects it hands out, for where Windows can't give them (Mono on Linux).
// src/Wia.cs takes it in place of the ProgID there and calls it late bound, so it holds only what
// Wia calls, by the names Wia uses. The sheets come from SANE: Debian's sane-utils (`scanimage`)
// on the first device SANE lists. SANE_CONFIG_DIR chooses the devices: ./start and tests/run point
// it at stubs/sane, where SANE's test device is the scanner.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace WIA
{
    internal class CommonDialog
    {
        // The resolution asked of the scanner; each sheet says it back as HorizontalResolution.
        private const int Dpi = 200;

        // The first device SANE lists; with none, WIA's "no device" error.
        public Device ShowSelectDevice(int deviceType, bool alwaysSelectDevice, bool cancelError)
        {
            string[] names = Run("-f %d%n").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (names.Length == 0) throw new COMException("scanimage: no scanner", unchecked((int)0x80210015));
            Device dev = new Device { Name = names[0] };
            // A source named a feeder (SANE's test device: "Automatic Document Feeder") gives a stack.
            foreach (string line in Run("-d \"" + dev.Name + "\" -A").Split('\n'))
            {
                string opt = line.Trim();
                if (!opt.StartsWith("--source ")) continue;
                int end = opt.LastIndexOf(" [");
                foreach (string s in opt.Substring(9, (end > 9 ? end : opt.Length) - 9).Split('|'))
                    if (dev.Feeder == null && (s.IndexOf("feeder", StringComparison.OrdinalIgnoreCase) >= 0 || s.Contains("ADF"))) dev.Feeder = s;
            }
            dev.Properties["3088"] = new Property { Value = dev.Feeder != null ? 1 : 0 };   // FEED
            return dev;
        }

        // No choices to make: the device's one item, from its feeder when it has one.
        public Items ShowSelectItems(Device dev, int intent, int bias, bool singleSelect, bool useCommonUI, bool cancelError)
        {
            Item item = new Item { Device = dev, Source = dev.Feeder };
            item.Properties["4098"] = new Property { Value = dev.Feeder ?? "Flatbed" };
            return new Items { All = new[] { item } };
        }

        // The next sheet. The first call starts scanimage on the whole stack (one sheet without a
        // feeder); each call takes the next sheet it has written, and past the last one gives
        // WIA's "feeder empty" error, or scanimage's own message when it scanned nothing.
        public ImageFile ShowTransfer(Item item, string formatId, bool cancelError)
        {
            if (item.Scan == null)
            {
                item.Scan = Start("-d \"" + item.Device.Name + "\" --format=jpeg --resolution " + Dpi
                    + " --batch=\"" + Path.Combine(Path.GetTempPath(), "scan-" + Guid.NewGuid().ToString("N") + "-%d.jpg") + "\" --batch-print"
                    + (item.Source != null ? " --source \"" + item.Source + "\"" : " --batch-count=1"), item.Errors);
            }
            string file = item.Scan.StandardOutput.ReadLine();
            if (file == null)
            {
                item.Scan.WaitForExit();
                string why = item.Errors.ToString().Trim();
                if (why.Contains("out of documents")) throw new COMException(why, unchecked((int)0x80210003));
                throw new COMException(why);
            }
            byte[] bytes = File.ReadAllBytes(file);
            File.Delete(file);
            return new ImageFile { FileData = new Vector { BinaryData = bytes }, HorizontalResolution = Dpi };
        }

        // One sheet from the device's default source.
        public ImageFile ShowAcquireImage(int deviceType, int intent, int bias, string formatId, bool alwaysSelectDevice, bool useCommonUI, bool cancelError)
        {
            return ShowTransfer(new Item { Device = ShowSelectDevice(deviceType, alwaysSelectDevice, cancelError) }, formatId, cancelError);
        }

        private static Process Start(string args, StringBuilder errors)
        {
            Process p = Process.Start(new ProcessStartInfo("scanimage", args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
            });
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (errors) errors.AppendLine(e.Data); };
            p.BeginErrorReadLine();
            return p;
        }

        private static string Run(string args)
        {
            using (Process p = Start(args, new StringBuilder()))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }
    }

    internal class Device
    {
        internal string Name, Feeder;
        public Properties Properties { get; } = new Properties();
    }

    internal class Items
    {
        internal Item[] All;
        public Item this[int index] { get { return All[index - 1]; } }   // 1-based, as in WIA
    }

    internal class Item
    {
        internal Device Device;
        internal string Source;
        internal Process Scan;
        internal readonly StringBuilder Errors = new StringBuilder();
        public Properties Properties { get; } = new Properties();
    }

    internal class Properties : Dictionary<string, Property> { }

    internal class Property
    {
        public object Value { get; set; }
    }

    internal class ImageFile
    {
        public Vector FileData { get; set; }
        public double HorizontalResolution { get; set; }
    }

    internal class Vector
    {
        public byte[] BinaryData { get; set; }
    }
}
