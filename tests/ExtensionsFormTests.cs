using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;
using static GarviVo.Tests.FormDrive;

namespace GarviVo.Tests
{
    public class ExtensionsFormTests
    {
        [Fact]
        public void ImportThreeKindsSwitchOneOffRemoveOne()
        {
            try { Directory.Delete(Extensions.Dir, true); } catch { }
            File.Delete(Extensions.ListFile); File.Delete(Extensions.DisabledFile);
            string src = Path.Combine(Path.GetTempPath(), "exttest_" + Guid.NewGuid().ToString("N")), dir = Path.Combine(src, "demo");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "manifest.json"), "{\"name\":\"演示\",\"version\":\"1.2\",\"permissions\":[\"tabs\"],\"host_permissions\":[\"https://*/*\"]}");
            string zip = Path.Combine(src, "pack.zip"), crx = Path.Combine(src, "signed.crx");
            ZipFile.CreateFromDirectory(dir, zip);
            // CRX3：Cr24 + 版本 3 + 头长度 + 头 + zip
            File.WriteAllBytes(crx, System.Text.Encoding.ASCII.GetBytes("Cr24").Concat(BitConverter.GetBytes(3)).Concat(BitConverter.GetBytes(5)).Concat(new byte[5]).Concat(File.ReadAllBytes(zip)).ToArray());
            File.WriteAllText(Path.Combine(src, "x.txt"), "");
            using (var f = new ExtensionsForm())
            {
                f.Show();
                f.ImportPath(Path.Combine(src, "x.txt"));
                Assert.Contains(All<System.Windows.Forms.Label>(f), l => l.Text == "导入失败：只支持 文件夹 / .zip / .crx");
                f.ImportPath(dir); f.ImportPath(zip); f.ImportPath(crx);
                var on = Extensions.LoadEnabled();
                Assert.Equal(new[] { "demo", "pack", "signed" }, on.Select(Path.GetFileName));
                Assert.Equal(3, All<SwitchBox>(f).Count(s => s.Checked));
                Assert.Contains(All<System.Windows.Forms.Label>(f), l => l.Text == "权限 2 项 · 已启用");

                All<SwitchBox>(f)[0].Checked = false;
                Pump(() => !All<SwitchBox>(f).Last().Checked);
                Assert.Equal(on.Skip(1), Extensions.LoadEnabled());
                Assert.Equal(new[] { on[0] }, Extensions.LoadDisabled());

                // 停用的排在最后：第一个「移除」是 pack
                var t = OnDialog<ConfirmDialog>(d => Btn(d, "确定").PerformClick());
                Btn(f, "移除").PerformClick(); t.Dispose();
                Pump(() => All<SwitchBox>(f).Count == 2);
                Assert.False(Directory.Exists(on[1]));
                Assert.Equal(new[] { on[2] }, Extensions.LoadEnabled());
                Assert.Equal(new[] { on[0] }, Extensions.LoadDisabled());
            }
        }
    }
}
