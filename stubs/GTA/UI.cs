// Part of the stand-in for the game's scripting API: the game's screen (GTA.UI): feed, subtitles,
// fades and drawn text.
using System.Drawing;

namespace GTA.UI
{
    public enum Font { ChaletLondon = 0 }
    public enum Alignment { Center = 0, Left = 1, Right = 2 }

    public static class Notification
    {
        static int count;
        public static int PostTicker(string message, bool isImportant, bool cacheMessage = true)
        {
            Host.Print(message);
            return ++count;
        }
    }

    public static class Screen
    {
        public static void ShowSubtitle(string message, int duration = 2500) => Host.ShowSubtitle(message, duration);
        /// <summary>
        /// The time argument is ignored and the fade state flips at once, unlike the game, which
        /// fades over that many milliseconds.
        /// </summary>
        public static void FadeOut(int time) { Host.FadedOut = true; }
        public static void FadeIn(int time) { Host.FadedOut = false; }
    }

    public class TextElement
    {
        public TextElement(string caption, PointF position, float scale, Color color, Font font, Alignment alignment)
        {
            Caption = caption; Position = position; Scale = scale; Color = color; Font = font; Alignment = alignment;
        }

        public string Caption { get; set; }
        public PointF Position { get; set; }
        public float Scale { get; set; }
        public Color Color { get; set; }
        public Font Font { get; set; }
        public Alignment Alignment { get; set; }

        public void Draw() => Host.Draw(Caption);
    }
}
