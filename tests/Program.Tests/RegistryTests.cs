using ralneVel.Client.Core;
using Xunit;

namespace Program.Tests
{
    /// <summary>当前用户的 Run 键（Mono 把注册表放在家目录下），测试完恢复原样。</summary>
    public class RegistryTests
    {
        [Fact]
        public void StartupManager_SetEnabled_IsReadBack()
        {
            bool before = StartupManager.IsEnabled();
            try
            {
                StartupManager.SetEnabled(true);
                Assert.True(StartupManager.IsEnabled());
                StartupManager.SetEnabled(false);
                Assert.False(StartupManager.IsEnabled());
            }
            finally
            {
                StartupManager.SetEnabled(before);
            }
        }
    }
}
