// Stand-in for a presenting player's screen, keyboard and mouse: the visible UI tree, then the text of the GUI labels
// drawn in OnGUI, is printed to stdout as text whenever it changes (at most once a second), between
// "--- screen <seconds> ---" and "--- end ---", and typed commands are read from stdin, one a line, without holding up
// the frames:
//   click NAME|TEXT   click the shown element of that name, else the shown button with that text or class
//   type NAME TEXT    set a field (text field, toggle true/false, slider number, dropdown choice or index)
//   drag FROM TO      drag with the left button from one named element to another
//   key KEY           tap a key: the game sees it pressed for one update, the focused UI element gets it
//                     (enter submits, escape cancels); KEY is a key name (w, e, tab, escape, enter, space, 1) or a
//                     control path (<Mouse>/leftButton); leftButton and rightButton name the mouse buttons
//   tap KEY           the same as key
//   press KEY         hold a key or mouse button down      release KEY   let it go
//   mouse DX DY       move the mouse by DX, DY pixels (the look input)
//   wait SECONDS      run frames for SECONDS before the next command
//   screen            print the screen now
//   quit              quit the player
// An unknown command or a click, type or drag that finds nothing shown says so on stdout ("! ...").
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace UnityPlayer
{
    internal sealed class PlayerConsole
    {
        private const double PrintInterval = 1d;

        private readonly ConcurrentQueue<string> m_Lines = new ConcurrentQueue<string>();
        private string m_Printed = string.Empty;
        private double m_PrintedAt = double.NegativeInfinity;
        private double m_WaitUntil;

        public PlayerConsole()
        {
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    m_Lines.Enqueue(line);
                }
            }) { IsBackground = true, Name = "PlayerConsole" };
            reader.Start();
        }

        /// <summary> Runs the typed commands that are due, before the frame's input update. </summary>
        public void RunCommands(double now)
        {
            while (now >= m_WaitUntil && !PlayerLoopDriver.QuitRequested && m_Lines.TryDequeue(out string line))
            {
                line = line.Trim();
                if (line.Length > 0 && !line.StartsWith("#", StringComparison.Ordinal))
                {
                    Console.WriteLine("> " + line);
                    Run(line, now);
                }
            }
        }

        /// <summary> Prints the screen after the frame when it changed. </summary>
        public void PrintIfChanged(double now)
        {
            if (now - m_PrintedAt < PrintInterval)
            {
                return;
            }
            string screen = Screen();
            if (screen != m_Printed)
            {
                Print(screen, now);
            }
        }

        private static string Screen() => UiTreeText.Print() + PlayerLoopDriver.GuiText;

        private void Print(string screen, double now)
        {
            m_Printed = screen;
            m_PrintedAt = now;
            Console.Write("--- screen " + now.ToString("0.0", CultureInfo.InvariantCulture) + " ---\n" + screen + "--- end ---\n");
        }

        private void Run(string line, double now)
        {
            string[] words = line.Split((char[])null, 3, StringSplitOptions.RemoveEmptyEntries);
            string command = words[0].ToLowerInvariant();
            string first = words.Length > 1 ? words[1] : string.Empty;
            string rest = line.Substring(words[0].Length).Trim();
            string last = words.Length > 2 ? words[2] : string.Empty;
            bool done;
            switch (command)
            {
                case "click": done = UiInput.Click(rest) || ClickButton(rest); break;
                case "type": done = UiInput.Type(first, last); break;
                case "drag": done = UiInput.Drag(first, last); break;
                case "key":
                case "tap": done = InputFeed.Tap(KeyPath(first)); break;
                case "press": done = InputFeed.Press(KeyPath(first)); break;
                case "release": done = InputFeed.Release(KeyPath(first)); break;
                case "mouse":
                    done = float.TryParse(first, NumberStyles.Float, CultureInfo.InvariantCulture, out float dx)
                        & float.TryParse(last, NumberStyles.Float, CultureInfo.InvariantCulture, out float dy);
                    if (done) InputFeed.MoveMouse(new Vector2(dx, dy));
                    break;
                case "wait":
                    done = double.TryParse(first, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds);
                    m_WaitUntil = now + seconds;
                    break;
                case "screen": Print(Screen(), now); done = true; break;
                case "quit": Application.Quit(0); done = true; break;
                default: Console.WriteLine("! unknown command: " + command); return;
            }
            if (!done)
            {
                Console.WriteLine("! not done: " + line);
            }
        }

        private static string KeyPath(string key) =>
            key.EndsWith("Button", StringComparison.OrdinalIgnoreCase) && !key.StartsWith("<", StringComparison.Ordinal) ? "<Mouse>/" + key : key;

        /// <summary> A shown, enabled button with this text or class, from the topmost document down: submitted as a keyboard press of it. </summary>
        private static bool ClickButton(string textOrClass)
        {
            var documents = new List<VisualElement>(UiTreeText.Screen);
            for (int i = documents.Count - 1; i >= 0; i--)
            {
                Button button = FindButton(documents[i], textOrClass);
                if (button != null)
                {
                    button.Focus();
                    UiInput.Key(KeyCode.Return);
                    return true;
                }
            }
            return false;
        }

        private static Button FindButton(VisualElement e, string textOrClass)
        {
            if (e.resolvedStyle.display == DisplayStyle.None)
            {
                return null;
            }
            if (e is Button button && button.enabledInHierarchy
                && (string.Equals(button.text.Trim(), textOrClass, StringComparison.OrdinalIgnoreCase) || button.Q<Button>(className: textOrClass) == button))
            {
                return button;
            }
            foreach (VisualElement child in e)
            {
                Button hit = FindButton(child, textOrClass);
                if (hit != null)
                {
                    return hit;
                }
            }
            return null;
        }
    }
}
