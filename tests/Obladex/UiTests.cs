// Jobs 11, 12 and 13: mod windows in the game's style, lines in the game's channels, hotkeys.
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using Obladex.Input;
using Obladex.UI;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class UiTests
    {
        [Fact]
        public void A_window_blocks_input_shows_a_slot_and_closes_on_escape_instead_of_the_menu()
        {
            World.Start();
            // A new window starts hidden, and nothing blocks input until it is shown.
            var window = GameUI.CreateWindow("Tests.Window", new Vector2(400, 300), "Chest", true, true, true);
            Assert.False(window.gameObject.activeSelf);
            var slot = GameUI.CreateItemSlot(window);
            var item = new ItemDrop.ItemData { m_stack = 7 };
            item.m_shared.m_maxStackSize = 50;
            // The slot shows the stack size over the item's maximum stack size, so a stack of 7
            // with a maximum of 50 reads "7/50".
            GameUI.SetSlot(slot, item);
            Assert.Equal("7/50", slot.GetComponent<InventoryElement>().m_amount.text);
            Assert.Equal("Name", GameUI.CreateInputField(window, "Name", null).text);

            // Showing the window is all it takes to block input. The local player's TakeInput
            // turns false with no extra call.
            window.gameObject.SetActive(true);
            Assert.True(GameUI.IsBlockingInput);
            Assert.False(Player.m_localPlayer.TakeInput());

            // Escape is held for one frame. The window takes it and closes, so the game menu stays
            // shut and the player gets input back.
            UnityEngine.Input.Press(KeyCode.Escape);
            World.Frames(1);
            UnityEngine.Input.Release(KeyCode.Escape);
            Assert.False(window.gameObject.activeSelf);
            Assert.False(Menu.IsVisible());
            Assert.True(Player.m_localPlayer.TakeInput());
        }

        [Fact]
        public void Lines_reach_the_centre_the_corner_everyone_the_chat_and_the_console()
        {
            World.Start();
            var shown = new List<string>();
            // Each line reaches GameOutput.Line as a kind and a text, and the handler keeps them
            // in the form "kind: text".
            System.Action<string, string> seen = (kind, text) => shown.Add(kind + ": " + text);
            GameOutput.Line += seen;
            GameMessages.Center("centre line");
            GameMessages.TopLeft("corner line");
            GameMessages.ToEveryone("everyone line");
            GameMessages.Chat("chat line");
            GameMessages.Console("console line");
            // Three frames give lines that wait for the next Update time to arrive. The handler is
            // removed before the asserts because the host is shared with later tests.
            World.Frames(3);
            GameOutput.Line -= seen;
            Assert.Contains("center: centre line", shown);
            Assert.Contains("topleft: corner line", shown);
            // A line sent to everyone shows locally as a centre line.
            Assert.Contains("center: everyone line", shown);
            Assert.Contains("chat: chat line", shown);
            Assert.Contains("console: console line", shown);
        }

        [Fact]
        public void A_bound_shortcut_runs_once_when_pressed_and_counts_as_held_until_released()
        {
            World.Start();
            // The shortcut is K with LeftControl as its modifier. The config file lives in the
            // test folder.
            var file = new ConfigFile(Path.Combine(World.Folder, "hotkeys.cfg"), true);
            var entry = file.Bind("Keys", "Open", new KeyboardShortcut(KeyCode.K, KeyCode.LeftControl));
            int ran = 0;
            Hotkeys.Add(entry, () => ran++);
            // K alone does not fire, because the modifier is not held.
            UnityEngine.Input.Press(KeyCode.K);
            World.Frames(1);
            Assert.Equal(0, ran);
            UnityEngine.Input.Release(KeyCode.K);
            World.Frames(1);

            UnityEngine.Input.Press(KeyCode.LeftControl);
            UnityEngine.Input.Press(KeyCode.K);
            // With Control held, two frames pass while K stays down, yet the action runs only
            // once, on the press.
            World.Frames(2);
            Assert.Equal(1, ran);
            Assert.True(Hotkeys.IsHeld(entry.Value));
            UnityEngine.Input.Release(KeyCode.K);
            UnityEngine.Input.Release(KeyCode.LeftControl);
            // IsHeld turns false straight after the keys are released, without a frame running.
            Assert.False(Hotkeys.IsHeld(entry.Value));
        }
    }
}
