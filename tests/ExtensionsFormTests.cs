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
        // 清单和导入的副本都在程序目录里，其它测试的浏览器会按清单加载扩展：前后都清掉
        static void Clean()
        {
            try { Directory.Delete(Extensions.Dir, true); } catch { }
            File.Delete(Extensions.ListFile); File.Delete(Extensions.DisabledFile);
        }

        [Fact]
        public void ImportThreeKindsSwitchOneOffRemoveOne()
        {
            Clean();
            string src = Path.Combine(Path.GetTempPath(), "exttest_" + Guid.NewGuid().ToString("N")), dir = Path.Combine(src, "demo");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "manifest.json"), "{\"name\":\"演示\",\"version\":\"1.2\",\"permissions\":[\"tabs\"],\"host_permissions\":[\"https://*/*\"]}");
            string zip = Path.Combine(src, "pack.zip"), crx = Path.Combine(src, "signed.crx");
            ZipFile.CreateFromDirectory(dir, zip);
            // CRX3：Cr24 + 版本 3 + 头长度 + 头 + zip
            File.WriteAllBytes(crx, System.Text.Encoding.ASCII.GetBytes("Cr24").Concat(BitConverter.GetBytes(3)).Concat(BitConverter.GetBytes(5)).Concat(new byte[5]).Concat(File.ReadAllBytes(zip)).ToArray());
            File.WriteAllText(Path.Combine(src, "x.txt"), "");
            try { using (var f = new ExtensionsForm())
            {
                f.Show();
                f.ImportPath(Path.Combine(src, "x.txt"));
                Assert.Contains(All<System.Windows.Forms.Label>(f), l => l.Text == "导入失败：只支持 文件夹 / .zip / .crx");
                f.ImportPath(dir); f.ImportPath(zip); f.ImportPath(crx);
                var on = Extensions.LoadEnabled();
                Assert.Equal(new[] { "demo", "pack", "signed" }, on.Select(Path.GetFileName));
                Assert.All(on, p => Assert.Matches("^[a-p]{32}$", Extensions.Parse(p, true).Id));
                Assert.Equal(3, All<SwitchBox>(f).Count(s => s.Checked));
                Assert.Contains(All<System.Windows.Forms.Label>(f), l => l.Text == "权限 2 项 · 已启用");

                All<SwitchBox>(f)[0].Checked = false;
                Pump(() => !All<SwitchBox>(f).Last().Checked);
                Assert.Equal(on.Skip(1), Extensions.LoadEnabled());
                Assert.Equal(new[] { on[0] }, Extensions.LoadDisabled());

                // 停用的排在最后：第一个「移除」是 pack
                using (OnDialog<ConfirmDialog>(d => Btn(d, "确定").PerformClick())) Btn(f, "移除").PerformClick();
                Pump(() => All<SwitchBox>(f).Count == 2);
                Assert.False(Directory.Exists(on[1]));
                Assert.Equal(new[] { on[2] }, Extensions.LoadEnabled());
                Assert.Equal(new[] { on[0] }, Extensions.LoadDisabled());
            } }
            finally { Clean(); Directory.Delete(src, true); }
        }
    }
}
