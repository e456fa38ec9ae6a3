/*
 * Looks up the first installed product related to a fixed upgrade code, reads its product name for
 * logging, and starts msiexec to remove it with this process's own arguments appended.
 * MsiProductLookup wraps two msi.dll calls, and Main chains them and turns the outcome into an
 * exit code: 0 when the uninstaller started, 1 when no related product exists, 2 on any exception.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Zalbevan;

internal class Program
{
    internal static int Main(String[] args)
    {
        try
        {
            // The product code found for the upgrade code, null when the lookup fails or nothing is related.
            var productCode = MsiProductLookup.GetFirstProductCode("{76FBED63-0171-4028-B2E6-C4004F5825AB}");
            if (String.IsNullOrEmpty(productCode))
            {
                Tracer.Trace("UninstallApp.Main : haven't found the latest version of Zalbevan App was not installed - this is the first install of this version");
                return 1;
            }

            var productName = MsiProductLookup.GetProductInfo(productCode, "ProductName");
            Tracer.Trace($"UninstallApp.Main : having found upgrade code [{productCode}] of product [{productName}]");

            // GetCommandLineArgs lists the program path first, so Skip(1) forwards only the
            // caller's options after "/x <product code>".
            var uninstallArgs = new[] { "/x", productCode }
                                .Concat(Environment.GetCommandLineArgs().Skip(1)).ToList(); // will not pass the current process' dll path

            Tracer.Trace($"UninstallApp.Main : running uninstall [msiexec {string.Join(" ", uninstallArgs)}]");
            var process = Process.Start("msiexec.exe", uninstallArgs);
            Tracer.Trace($"UninstallApp.Main : started the process id [{process.Id}], name [{process.ProcessName}]");

            // Returns as soon as msiexec starts, without waiting for the removal or reading its
            // exit code.
            return 0;
        }
        catch (Exception x)
        {
            Tracer.Error("uninstall error", x);
            return 2;
        }
    }
}

static class MsiProductLookup
{
    public static string GetFirstProductCode(string upgradeCode)
    {
        // 39 characters hold a braced 38-character GUID plus the terminating null.
        StringBuilder productCodeGuidBuffer = new StringBuilder(NativeMethods.ProductCodeBufferSize);

        var result = NativeMethods.MsiEnumRelatedProducts(
            upgradeCode,
            0, // reserved, must be 0
            0, // first related product
            productCodeGuidBuffer);

        // Any other result, such as having no related product at index 0, gives null.
        if (result == NativeMethods.ErrorSuccess)
        {
            return productCodeGuidBuffer.ToString();
        }

        return null;
    }

    public static string GetProductInfo(string productCode, string name)
    {
        var value = new StringBuilder();
        var valueLen = 0;

        // The first call passes a zero length, so when a value exists msi.dll reports
        // ErrorMoreData and writes the needed length without the null; for example, a 10-character
        // name gives 10, which is raised to 11 below.
        if (NativeMethods.MsiGetProductInfo(productCode, name, value, ref valueLen) == NativeMethods.ErrorMoreData)
        {
            valueLen += 1;
            value.EnsureCapacity(valueLen);

            if (NativeMethods.MsiGetProductInfo(productCode, name, value, ref valueLen) == NativeMethods.ErrorSuccess)
            {
                return value.ToString();
            }
        }

        // Also reached when the first call returns anything other than ErrorMoreData.
        return null;
    }

    private static class NativeMethods
    {
        internal const Int32 ProductCodeBufferSize = 39;
        internal const Int32 ErrorSuccess = 0x0;
        internal const Int32 ErrorMoreData = 234;
        internal const Int32 ErrorNoMoreItems = 0x103;

        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern Int32 MsiEnumRelatedProducts(
            string szUpgradeCode,
            Int32 dwReserved,
            Int32 iProductIndex,
            StringBuilder lpProductBuf);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern Int32 MsiGetProductInfo(
            string szProduct,
            string szProperty,
            StringBuilder lpValueBuf,
            ref Int32 pcchValueBuf);
    }
}
