/*
 * Shows a line of text to the local player, at screen centre or top left; each method first checks
 * Player.m_localPlayer and does nothing when there is no local player.
 */
using UnityEngine;

namespace ZalraRia.Kindle.Runtime.Salvage
{
    internal static class Messages
    {
        internal static void Center(string text)
        {
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, text, 0, null);
            }
        }

        internal static void TopLeft(string text)
        {
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, text, 0, null);
            }
        }
    }
}
