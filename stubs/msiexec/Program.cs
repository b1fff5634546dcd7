// Stand-in for msiexec's uninstall: `msiexec.exe [/passive] /x {ProductCode}` removes the product's
// registration where the custom actions look for it, the key {ProductCode} under HKLM
// SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall and the key of the packed product code under
// HKCU Software\Microsoft\Installer\Products. Other switches are taken and ignored.
using System;
using System.Text;
using Microsoft.Win32;

static class Program
{
    static int Main(string[] args)
    {
        int x = Array.FindIndex(args, a => a.Equals("/x", StringComparison.OrdinalIgnoreCase));
        if (x < 0 || x + 1 == args.Length)
        {
            Console.Error.WriteLine("usage: msiexec.exe [/passive] /x {ProductCode}");
            return 1639;
        }
        string productCode = args[x + 1];
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + productCode, false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Installer\Products\" + Packed(productCode), false);
        return 0;
    }

    // Windows Installer's packed form: the hex digits of each of the first three groups reversed,
    // then each pair of the last sixteen digits swapped.
    static string Packed(string productCode)
    {
        string digits = productCode.Trim('{', '}').Replace("-", "");
        var packed = new StringBuilder();
        foreach (var group in new[] { digits.Substring(0, 8), digits.Substring(8, 4), digits.Substring(12, 4) })
        {
            char[] reversed = group.ToCharArray();
            Array.Reverse(reversed);
            packed.Append(reversed);
        }
        for (int i = 16; i < 32; i += 2)
        {
            packed.Append(digits[i + 1]).Append(digits[i]);
        }
        return packed.ToString();
    }
}
