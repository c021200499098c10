/*
 * Sends lines to the game's message HUD, chat panel and console. Center and TopLeft wrap the text,
 * icon and amount in a Pending entry, queue it in a shared MessagePacer under its slot and call
 * Tick at once. Tick asks the pacer which entries are due, given the unscaled time and whether the
 * player is in the world with no loading screen up, and shows each through MessageHud. Init hooks
 * Session.Ended to empty the pacer, and Tick also empties it when there is no HUD. ToEveryone,
 * Chat and Console skip the pacer and write straight away, catching and logging failures.
 */
using System;
using System.Collections.Generic;
using MessageSlot = Obladex.Pure.MessageSlot;
using UnityEngine;

namespace Obladex.UI
{
    /// <summary>
    /// Our lines in the game's own channels, in its words and its look. Centred and
    /// top-corner lines wait in a pacer until the player is in the world and the loading
    /// screen is gone.
    /// </summary>
    public static class GameMessages
    {
        /// <summary>
        /// Holds the ShowMessage arguments until the pacer lets the line through.
        /// </summary>
        private sealed class Pending
        {
            public string Text;
            public Sprite Icon;
            public int Amount;
        }

        /// <summary>
        /// One pacer for both slots, shared by every caller.
        /// </summary>
        private static readonly Obladex.Pure.MessagePacer<Pending> Pacer = new Obladex.Pure.MessagePacer<Pending>();

        internal static void Init()
        {
            // Lines still waiting when a session ends are thrown away, not shown in the next one.
            Session.Ended += Pacer.Clear;
        }

        /// <summary>Big centred text.</summary>
        public static void Center(string text, Sprite icon = null)
        {
            Queue(MessageSlot.Center, text, icon, 0);
        }

        /// <summary>The small one in the top corner; amount adds a count the way the game's own uses do.</summary>
        public static void TopLeft(string text, Sprite icon = null, int amount = 0)
        {
            Queue(MessageSlot.TopLeft, text, icon, amount);
        }

        private static void Queue(MessageSlot slot, string text, Sprite icon, int amount)
        {
            // Empty text, or no HUD to show it on, drops the line before it is queued.
            if (string.IsNullOrEmpty(text) || MessageHud.instance == null)
            {
                return;
            }

            // A false result from Add is logged as a warning, and Tick still runs.
            if (!Pacer.Add(slot, new Pending { Text = text, Icon = icon, Amount = amount }))
            {
                Core.Log.WarnOnce("msg-drop", "More than 16 messages waited for the loading screen; the oldest were dropped.");
            }

            // Tick runs right away, so a line shows at once when the screen is already clear and
            // the pacer allows it.
            Tick();
        }

        // Shows the waiting lines the pacer lets through.
        internal static void Tick()
        {
            if (Pacer.WaitingCount == 0)
            {
                return;
            }

            // Without a HUD there is nowhere to show them, and keeping them queued would fire a
            // stale line into the next session.
            if (MessageHud.instance == null)
            {
                Pacer.Clear();
                return;
            }

            // Unscaled time keeps pacing going while the game is paused or slowed.
            foreach (KeyValuePair<MessageSlot, Pending> fired in Pacer.Due(Time.unscaledTime, ScreenClear()))
            {
                Pending p = fired.Value;
                // Any slot other than Center is shown as a top-corner line.
                MessageHud.MessageType type = fired.Key == MessageSlot.Center
                    ? MessageHud.MessageType.Center
                    : MessageHud.MessageType.TopLeft;
                // Each line has its own try, so one failing line does not stop the rest of the
                // loop.
                try
                {
                    MessageHud.instance.ShowMessage(type, p.Text, p.Amount, p.Icon, false, true);
                }
                catch (Exception ex)
                {
                    // The key includes the type, so Center and TopLeft failures are warned about
                    // separately.
                    Core.Log.WarnOnce("msg-" + type.ToString(), type + " message failed: " + ex.Message);
                }
            }
        }

        // In the world and not looking at the loading screen.
        private static bool ScreenClear()
        {
            Hud hud = Hud.instance;
            // No HUD or no local player means the player is not in the world yet.
            if (hud == null || Player.m_localPlayer == null)
            {
                return false;
            }

            // A missing loading screen counts as clear; otherwise its own active flag decides.
            return hud.m_loadingScreen == null || !hud.m_loadingScreen.gameObject.activeSelf;
        }

        /// <summary>
        /// A centred line for every player. Meant for the server; a client only shows it to itself.
        /// </summary>
        public static void ToEveryone(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // On a client the line goes through the pacer like any other Center line, and only
            // this player sees it.
            if (!Session.IsServer)
            {
                Core.Log.WarnOnce("msg-all", "GameMessages.ToEveryone is for the server; a client shows it only to itself.");
                Center(text);
                return;
            }

            // MessageHud.MessageAll is used when a HUD exists; otherwise the routed RPC is sent
            // directly, and with neither nothing is sent.
            if (MessageHud.instance != null)
            {
                try
                {
                    MessageHud.instance.MessageAll(MessageHud.MessageType.Center, text);
                }
                catch (Exception ex)
                {
                    Core.Log.WarnOnce("msg-all2", "Message to everyone failed: " + ex.Message);
                }
            }
            else if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ShowMessage", 2, text);
            }
        }

        /// <summary>A line in the chat panel; it stays until it scrolls off.</summary>
        public static void Chat(string text)
        {
            // Empty text or no chat panel drops the line without a warning.
            if (string.IsNullOrEmpty(text) || global::Chat.instance == null)
            {
                return;
            }

            try
            {
                global::Chat.instance.AddString(text);
            }
            catch (Exception ex)
            {
                Core.Log.WarnOnce("msg-chat", "Chat line failed: " + ex.Message);
            }
        }

        /// <summary>A line in the developer console.</summary>
        public static void Console(string text)
        {
            // Empty text or no console drops the line without a warning.
            if (string.IsNullOrEmpty(text) || global::Console.instance == null)
            {
                return;
            }

            try
            {
                global::Console.instance.Print(text);
            }
            catch (Exception ex)
            {
                Core.Log.WarnOnce("msg-con", "Console line failed: " + ex.Message);
            }
        }
    }
}
