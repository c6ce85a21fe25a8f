using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ZalmeZo.Tests
{
    [Collection("plugin")]
    public class StartTests
    {
        [Fact]
        public void J01_StartInstallsEveryPatchAndPassesTheSelfCheck()
        {
            string log = Host.StartLog;
            Assert.DoesNotMatch("挂载失败|找不到|缺件|Install 异常|\\[FAIL\\]|\\[Error", log);
            Assert.Contains("已成功打补丁的方法数 = 126（期望 126）", log);
            Assert.Contains("补丁方法 24 个（期望 24）", log);
            Assert.Equal(16, Regex.Matches(log, "\\[OK\\]").Count);
            Assert.Contains("ZalmeZo 初始化完成", log);
            string cfg = System.IO.File.ReadAllText(Host.ConfigPath);
            foreach (string key in new[] { "GearModEnabled", "PerfLog", "MonsterHealthScale", "ImpBurnRadius", "JinguDiag", "ModEnabled", "PageByWheel" })
                Assert.Contains(key + " = ", cfg);
        }
    }
}
