// Stand-in for the game's message HUD: writes each message to the console.
using System;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft }
    public static MessageHud instance;
    public void ShowMessage(MessageType type, string text) => Console.WriteLine($"[{type}] {text}");
}
