using Xunit;
namespace ElroMex.Tests
{
    public class Smoke
    {
        [Fact]
        public void MenuBootsAndNewGameReachesLevel()
        {
            Harness.Boot(0);
            Harness.Frames(5);
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<MainMenu>());
            UnityEngine.InputSystem.Keyboard.current.Press(UnityEngine.InputSystem.Key.Enter);
            Harness.Frames(2);
            UnityEngine.InputSystem.Keyboard.current.Release(UnityEngine.InputSystem.Key.Enter);
            Harness.Frames(60);
            Assert.NotNull(PlayerController.Instance);
        }
    }
}
