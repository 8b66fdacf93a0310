/*
 * Checks the shortcut's IsKeyDown and IsKeyHeld against the Input stub's key sets: down needs the
 * main key down this frame with every modifier held, held needs all keys held, and a shortcut on
 * KeyCode.None is never held.
 */
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace ParticleControl.Tests
{
    public class KeyboardTests
    {
        [Fact]
        public void ShortcutNeedsItsKeyAndEveryModifier()
        {
            var shortcut = new KeyboardShortcut(KeyCode.F, KeyCode.LeftControl);
            Input.KeysHeld.Add(KeyCode.F);
            Input.KeysDown.Add(KeyCode.F);
            Assert.False(shortcut.IsKeyDown());
            Assert.False(shortcut.IsKeyHeld());

            Input.KeysHeld.Add(KeyCode.LeftControl);
            Assert.True(shortcut.IsKeyDown());
            Assert.True(shortcut.IsKeyHeld());

            Input.KeysDown.Clear();
            Assert.False(shortcut.IsKeyDown());
            Assert.True(shortcut.IsKeyHeld());

            Input.KeysHeld.Add(KeyCode.None);
            Assert.False(new KeyboardShortcut(KeyCode.None).IsKeyHeld());
        }
    }
}
