/*
 * Drives a scanner through the WIA automation dialog by late binding, and turns each scanned page
 * into a PdfDoc.Jpeg sized in 150-dpi units. DialogType picks the COM type, and Call, Get and Prop
 * wrap reflective method and property access. Acquire takes one image through the combined acquire
 * dialog. AcquireBatch instead picks a device and item, then repeats transfers while a feeder is
 * detected, passing each page to a callback. COM failures arrive wrapped in
 * TargetInvocationException; they are mapped by HRESULT to readable messages or to a cancel
 * result, and each COM object obtained is released in a finally block.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PdfEditor
{
    // Сканер без установки пакетов: WIA через позднее связывание (Type.GetTypeFromProgID +
    // InvokeMember).
    internal static class Wia
    {
        /// <summary>
        /// Transfers ask for this format, but FromBytes still re-encodes any bytes that do not
        /// start with the JPEG marker.
        /// </summary>
        private const string FormatJpeg = "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}";   // WIA.FormatID.wiaFormatJPEG

        public static bool Available
        {
            // True whenever a dialog type resolves; it says nothing about whether a device is
            // connected.
            get { return DialogType() != null; }
        }

        // The COM class of WIA's dialog. Off Windows, where the ProgID can't be had (Mono throws),
        // the stand-in in stubs/ that scans through SANE.
        private static Type DialogType()
        {
            // On Windows a missing ProgID yields null and a lookup exception propagates. Elsewhere
            // both a null result and an exception fall back to the WIA.CommonDialog type.
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            try { return Type.GetTypeFromProgID("WIA.CommonDialog") ?? (windows ? null : typeof(WIA.CommonDialog)); }
            catch when (!windows) { return typeof(WIA.CommonDialog); }
        }

        /// <summary>
        /// Exceptions thrown by the invoked member come back wrapped in TargetInvocationException,
        /// which is why callers catch that type and unwrap InnerException.
        /// </summary>
        private static object Call(object o, string m, params object[] a)
        { return o.GetType().InvokeMember(m, BindingFlags.InvokeMethod, null, o, a); }

        private static object Get(object o, string p)
        { return o.GetType().InvokeMember(p, BindingFlags.GetProperty, null, o, null); }

        // null — пользователь закрыл окно, бросает понятное исключение, если драйвера нет.
        public static PdfDoc.Jpeg Acquire(IntPtr owner)
        {
            Type type = DialogType();
            if (type == null) throw new Exception(Lng.T("служба сканирования Windows (WIA) недоступна на этом компьютере"));
            object dlg = Activator.CreateInstance(type);
            object file = null;
            try
            {
                // Arguments are passed positionally to the COM method; the format argument
                // requests JPEG output.
                file = Call(dlg, "ShowAcquireImage", 1, 0, 131072, FormatJpeg, false, true, false);
            }
            catch (TargetInvocationException ex)
            {
                COMException ce = ex.InnerException as COMException;
                // ErrorCode is a signed int, so it is cast to uint to compare with the HRESULT
                // literals. A non-COM inner exception gives 0, which matches no case and ends in
                // the generic message.
                uint code = ce == null ? 0 : (uint)ce.ErrorCode;
                if (code == 0x80210015u) throw new Exception(Lng.T("сканер не найден. Проверьте, что он включён, подключён и в Windows установлен его драйвер (Параметры → Bluetooth и устройства → Принтеры и сканеры)"));
                // This code is the cancel case and returns null, the same result as a closed
                // window.
                if (code == 0x80210064u) return null;
                if (code == 0x8021000au) throw new Exception(Lng.T("сканер занят другой программой"));
                if (code == 0x80210003u) throw new Exception(Lng.T("в автоподатчике нет бумаги"));
                if (code == 0x80210002u) throw new Exception(Lng.T("замялась бумага"));
                throw new Exception((ex.InnerException ?? ex).Message);
            }
            finally { try { Marshal.FinalReleaseComObject(dlg); } catch { } }
            if (file == null) return null;
            try
            {
                // The encoded image comes from FileData.BinaryData. If the resolution cannot be
                // read, 150 dpi is assumed.
                byte[] bin = (byte[])Get(Get(file, "FileData"), "BinaryData");
                double dpi = 150;
                try { dpi = Convert.ToDouble(Get(file, "HorizontalResolution")); } catch { }
                return FromBytes(bin, dpi);
            }
            finally { try { Marshal.FinalReleaseComObject(file); } catch { } }
        }

        // Стопка листов: выбор сканера и образца, затем перенос страниц одна за другой.
        // Возвращает число страниц; 0 — отмена, -1 — образец получить не удалось.
        public static int AcquireBatch(Action<PdfDoc.Jpeg> each)
        {
            Type type = DialogType();
            if (type == null) throw new Exception(Lng.T("служба сканирования Windows (WIA) недоступна на этом компьютере"));
            object dlg = Activator.CreateInstance(type);
            object dev = null;
            object items = null;
            object first = null;
            int n = 0;
            try
            {
                // With raise true, Check either throws or returns on cancel. On cancel dev stays
                // null, so the next line returns 0.
                try { dev = Call(dlg, "ShowSelectDevice", 1, false, false); }
                catch (TargetInvocationException ex) { Check(ex, true); }
                if (dev == null) return 0;
                try { items = Call(dlg, "ShowSelectItems", dev, 0, 131072, true, true, false); }
                catch (TargetInvocationException ex)
                {
                    // With raise false, the listed scanner errors still throw, cancel returns 0
                    // and any other failure becomes -1.
                    return Check(ex, false) == 0 ? 0 : -1;       // отмена — 0, иначе -1
                }
                if (items == null) return 0;
                // The first selected item is fetched with index 1; a failure here counts as "no
                // item", -1.
                try { first = items.GetType().InvokeMember("Item", BindingFlags.GetProperty, null, items, new object[] { 1 }); }
                catch { return -1; }
                // The feeder decision is made once, before the loop. Without a feeder one page is
                // taken; with one, transfers repeat for at most 500 pages.
                bool feeder = IsFeeder(dev, first);
                // Без подачи — один лист, с подачей — пока не кончится бумага.
                for (int i = 0; i < 500; i++)
                {
                    object f = null;
                    try { f = Call(dlg, "ShowTransfer", first, FormatJpeg, false); }
                    catch (TargetInvocationException te)
                    {
                        COMException ce = te.InnerException as COMException;
                        uint code = ce == null ? 0 : (uint)ce.ErrorCode;
                        // An empty feeder after at least one page ends the batch normally. On the
                        // first pass it instead reaches Check, which throws the no-paper message.
                        if (code == 0x80210003u && n > 0) break;                 // подача пуста: готово
                        if (code == 0x80210064u) break;                          // отмена
                        if (n > 0) break;                                        // после первой страницы любой отказ — считаем концом пачки
                        // Cancel is handled above, so on the first pass Check with raise true
                        // always throws here.
                        Check(te, true);                                         // первый проход: бросаем понятную причину (нет бумаги, замялась)
                    }
                    if (f == null) break;
                    try
                    {
                        byte[] bin = (byte[])Get(Get(f, "FileData"), "BinaryData");
                        double dpi = 150;
                        try { dpi = Convert.ToDouble(Get(f, "HorizontalResolution")); } catch { }
                        // n grows only after the callback returns. If the callback throws, f is
                        // released and the exception leaves through the outer finally.
                        each(FromBytes(bin, dpi));
                        n++;
                    }
                    finally { try { Marshal.FinalReleaseComObject(f); } catch { } }
                    if (!feeder) break;
                    // Pending window messages are processed between pages, while the loop runs on
                    // the calling thread.
                    System.Windows.Forms.Application.DoEvents();
                }
                // A first transfer that returns null gives 0 here, the same value as a cancel.
                return n;
            }
            finally
            {
                // Objects are released in reverse order of acquisition. Null slots are skipped and
                // release failures ignored.
                foreach (object o in new object[] { first, items, dev, dlg })
                    if (o != null) { try { Marshal.FinalReleaseComObject(o); } catch { } }
            }
        }

        // 0 — пользователь отменил; 1 — иная ошибка, если raise == false (иначе бросает исключение).
        private static int Check(TargetInvocationException ex, bool raise)
        {
            // Unlike the copy in Acquire, cancel is returned as 0 instead of null, and unknown
            // errors throw only when raise is set.
            COMException ce = ex.InnerException as COMException;
            uint code = ce == null ? 0 : (uint)ce.ErrorCode;
            if (code == 0x80210064u) return 0;
            if (code == 0x80210015u) throw new Exception(Lng.T("сканер не найден. Проверьте, что он включён, подключён и в Windows установлен его драйвер (Параметры → Bluetooth и устройства → Принтеры и сканеры)"));
            if (code == 0x8021000au) throw new Exception(Lng.T("сканер занят другой программой"));
            if (code == 0x80210003u) throw new Exception(Lng.T("в автоподатчике нет бумаги"));
            if (code == 0x80210002u) throw new Exception(Lng.T("замялась бумага"));
            if (raise) throw new Exception((ex.InnerException ?? ex).Message);
            return 1;
        }

        /// <summary>
        /// Reads Properties[id].Value. Any failure returns null, so a missing property and an
        /// unreadable one look the same to callers.
        /// </summary>
        private static object Prop(object owner, string id)
        {
            try
            {
                object props = Get(owner, "Properties");
                return Get(props.GetType().InvokeMember("Item", BindingFlags.GetProperty, null, props, new object[] { id }), "Value");
            }
            catch { return null; }
        }

        // Есть ли у аппарата автоподатчик: по возможностям устройства
        // (WIA_DPS_DOCUMENT_HANDLING_CAPABILITIES, 3088, бит FEED); запасные признаки — свойства
        // выбранного образца.
        private static bool IsFeeder(object dev, object item)
        {
            try
            {
                object caps = Prop(dev, "3088");
                // Bit 0x01 of the capability value means a feeder; if the value is null or the bit
                // is clear, the item properties are tried next.
                if (caps != null && (Convert.ToInt32(caps) & 0x01) != 0) return true;
            }
            catch { }
            try
            {
                // Each fallback check has its own try block, so one failing read does not skip the
                // others.
                string vendor = Prop(item, "4123") as string;
                if (vendor != null && vendor.ToUpperInvariant().Contains("FE131934")) return true;
            }
            catch { }
            try
            {
                string nm = Prop(item, "4098") as string;
                // "feed" and the Russian fragment match in any case, while "ADF" must match
                // exactly in upper case.
                if (nm != null && (nm.IndexOf("feed", StringComparison.OrdinalIgnoreCase) >= 0
                                   || nm.IndexOf("подат", StringComparison.OrdinalIgnoreCase) >= 0
                                   || nm.IndexOf("ADF", StringComparison.Ordinal) >= 0)) return true;
            }
            catch { }
            return false;
        }

        public static PdfDoc.Jpeg FromBytes(byte[] bytes, double dpi)
        {
            // Any resolution outside 50–2400 is replaced by 150, so a bad driver value cannot
            // produce extreme page sizes.
            if (dpi < 50 || dpi > 2400) dpi = 150;
            using (MemoryStream ms = new MemoryStream(bytes))
            using (Image im = Image.FromStream(ms))
            {
                // The original bytes are kept when they begin with FF D8, the JPEG start marker.
                // Anything else is re-encoded below.
                byte[] data = bytes;
                // Любое входное изображение, кроме JPEG, перекодируем в JPEG
                if (!(bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8))
                {
                    // The image is drawn onto a white 24-bit bitmap, so transparent areas become
                    // white, then encoded with Conv.Jpeg at 88.
                    using (Bitmap bmp = new Bitmap(im.Width, im.Height, PixelFormat.Format24bppRgb))
                    {
                        using (Graphics g = Graphics.FromImage(bmp))
                        {
                            g.Clear(Color.White);
                            g.DrawImage(im, 0, 0, im.Width, im.Height);
                        }
                        data = Conv.Jpeg(bmp, 88);
                    }
                }
                // k rescales pixels to 150-dpi units. For example, a 2550-pixel-wide scan at 300
                // dpi gives k = 0.5 and W = 1275. Math.Max keeps both sizes at least 1.
                double k = 150.0 / dpi;
                return new PdfDoc.Jpeg
                {
                    Data = data,
                    W = Math.Max(1, (int)Math.Round(im.Width * k)),
                    H = Math.Max(1, (int)Math.Round(im.Height * k)),
                };
            }
        }
    }
}
