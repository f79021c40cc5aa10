// Stand-in for the game Celeste's menus, texts, fonts, sound and input: a plain stand-in that holds the members the
// mod calls, each doing the simplest real thing. Nothing is drawn and nothing is heard; the art is a blank placeholder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {

/// <summary>The mod's texts, read from its Dialog/English.txt as the loader reads them: "KEY=text" lines, "#"
/// comments, and lines without a key that go on with the text before them.</summary>
public static class Dialog {
    private static Dictionary<string, string> texts;

    private static Dictionary<string, string> Texts => texts ??= Load(Path.Combine(AppContext.BaseDirectory, "Dialog", "English.txt"));

    private static Dictionary<string, string> Load(string path) {
        Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string key = null;
        foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0]) {
            string text = line.Trim();
            Match entry = Regex.Match(text, @"^(\w+)\s*=(.*)$");
            if (text.Length == 0 || text.StartsWith("#"))
                continue;
            if (entry.Success)
                result[key = entry.Groups[1].Value] = entry.Groups[2].Value.Trim();
            else if (key != null)
                result[key] += (result[key].Length > 0 ? "\n" : "") + text;
        }
        return result;
    }

    public static string Get(string name) => Texts.TryGetValue(name, out string text) ? text : "[" + name + "]";

    /// <summary>The text without its commands and portraits.</summary>
    public static string Clean(string name) => Texts.TryGetValue(name, out string text) ? Regex.Replace(text, @"\{[^}]*\}|\[[^\]]*\]", "").Trim() : "[" + name + "]";
}

public class Language {
}

public static class FancyText {
    public class Node {
    }

    public class Portrait : Node {
        public string Sprite;
        public string Animation;
        public int Side;

        public string SpriteId => "portrait_" + Sprite;
        public string IdleAnimation => "idle_" + Animation;
    }

    public class Text {
        public List<Node> Nodes = new List<Node>();

        public void Draw(Vector2 position, Vector2 justify, Vector2 scale, float alpha, int start = 0, int end = int.MaxValue) {
        }
    }

    /// <summary>Reads the portrait tags of a text, such as "[MADELINE left normal]".</summary>
    public static Text Parse(string text, int maxLineWidth, int linesPerPage, float startFade = 1f, Color? defaultColor = null, Language language = null) {
        // The width, page, fade, color and language arguments are ignored and no character or line
        // nodes are made, unlike the game's parser, which builds the full node list and splits it
        // into pages.
        Text result = new Text();
        foreach (Match tag in Regex.Matches(text, @"\[(\w+) (left|right) (\w+)\]"))
            result.Nodes.Add(new Portrait { Sprite = tag.Groups[1].Value.ToLowerInvariant(), Side = tag.Groups[2].Value == "left" ? -1 : 1, Animation = tag.Groups[3].Value });
        return result;
    }
}

/// <summary>The font is not here: every glyph is taken as half a line wide, and text is not wrapped.</summary>
public class PixelFontSize {
    public float LineHeight = 64f;

    public Vector2 Measure(string text) => new Vector2(text.Length * LineHeight / 2f, LineHeight);

    public string AutoNewline(string text, int width) => text;
}

public static class ActiveFont {
    public static PixelFontSize FontSize = new PixelFontSize();

    public static float LineHeight => FontSize.LineHeight;

    public static Vector2 Measure(string text) => FontSize.Measure(text);
}

public static class Textbox {
    /// <summary>The text box is shown to no one: it closes after a frame.</summary>
    public static IEnumerator Say(string dialog) {
        yield return null;
    }
}

public class Atlas {
    /// <summary>
    /// Any id, even one never loaded, gives a new blank texture on every access, unlike the game's
    /// atlas, which returns the texture it stored under that id.
    /// </summary>
    public MTexture this[string id] => new MTexture();
}

public static class GFX {
    public static SpriteBank PortraitsSpriteBank = new SpriteBank();
    public static Atlas Portraits = new Atlas();
}

/// <summary>The sound device is not here: nothing plays and no instance is made.</summary>
public static class Audio {
    public static EventInstance Play(string path, Vector2? position = null, string param = null, float value = 0f, string param2 = null, float value2 = 0f) => null;

    public static EventInstance CreateSnapshot(string name, bool start = true) => null;

    public static void ReleaseSnapshot(EventInstance snapshot) {
    }

    public static void Stop(EventInstance instance, bool allowFadeOut = true) {
    }

    /// <summary>
    /// The bus state is not kept here: the result is the pause value passed in, or false when none
    /// is given, whereas the game sets the bus's pause when a value is given and returns the bus's
    /// actual paused state.
    /// </summary>
    public static bool BusPaused(string path, bool? pause = null) => pause ?? false;
}

public static class SFX {
    public const string ui_game_chatoptions_appear = "event:/ui/game/chatoptions_appear";
    public const string ui_game_chatoptions_roll_up = "event:/ui/game/chatoptions_roll_up";
    public const string ui_game_chatoptions_roll_down = "event:/ui/game/chatoptions_roll_down";
    public const string ui_game_chatoptions_select = "event:/ui/game/chatoptions_select";
    public const string game_general_seedcomplete_main = "event:/game/general/seed_complete_main";
    public const string game_general_seedcomplete_berry = "event:/game/general/seed_complete_berry";
}

public static class Snapshots {
    public const string music_mains_mute = "snapshot:/music_mains_mute";
}

public enum RumbleStrength { Light, Medium }

public enum RumbleLength { Medium, Long }

/// <summary>The controller is not here: the menu buttons are pressed by setting them, and nothing rumbles.</summary>
public static class Input {
    public static VirtualButton MenuConfirm = new VirtualButton();
    public static VirtualButton MenuUp = new VirtualButton();
    public static VirtualButton MenuDown = new VirtualButton();

    public static void Rumble(RumbleStrength strength, RumbleLength length) {
    }
}

public class OuiChapterPanel : Entity {
    public class Option {
        public string ID;
        public string Label;
    }

    public AreaKey Area;
    public string chapter = "";
    public List<Option> modes = new List<Option>();

    public AreaData Data => AreaData.Get(Area);

    public AreaStats RealStats => SaveData.Instance.Areas_Safe[Area.ID];

    /// <summary>The panel of the last area played: its chapter title and an option for each of its modes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Reset() {
        Area = SaveData.Instance.LastArea_Safe;
        chapter = Dialog.Get("area_chapter").Replace("{x}", Area.ChapterIndex.ToString());
        modes.Clear();
        modes.Add(new Option { ID = "A", Label = Dialog.Clean("overworld_normal").ToUpper() });
        if (Data.HasMode(AreaMode.BSide))
            modes.Add(new Option { ID = "B", Label = Dialog.Clean("overworld_remix") });
        if (Data.HasMode(AreaMode.CSide))
            modes.Add(new Option { ID = "C", Label = Dialog.Clean("overworld_remix2") });
    }

    /// <summary>The B-side option, added once its cassette unlocks it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Option AddRemixButton() {
        Option option = new Option { ID = "B", Label = Dialog.Clean("overworld_remix") };
        modes.Add(option);
        return option;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string _GetCheckpointPreviewName(AreaKey area, string level) => $"{area.SID}/{(char)('A' + area.Mode)}/{level ?? "start"}";

    private void orig_DrawCheckpoint(Vector2 center, Option option, int checkpointIndex) {
    }

    private IEnumerator IncrementStatsDisplay() {
        // Only the unlock text is yielded, once, whereas the game's routine animates the panel's
        // stat counters over many frames.
        yield return Dialog.Clean("OVERWORLD_REMIX_UNLOCKED");
    }

    public override void Render() {
    }
}

public class OuiFileSelectSlot : Entity {
    public SaveData SaveData;

    public OuiFileSelectSlot(SaveData data) {
        SaveData = data;
    }

    /// <summary>A save whose every area is full cleared shows the golden mark.</summary>
    private bool Golden {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => SaveData != null && SaveData.Areas_Safe.Count > 0 && SaveData.Areas_Safe.All(area => area.Modes[0].FullClear);
    }
}

public class OuiChapterSelectIcon : Entity {
    public int Area;

    public override void Render() {
    }
}

public class ReturnMapHint : Entity {
    public MTexture checkpoint = new MTexture();

    public override void Render() {
    }
}

public class AreaCompleteTitle : Entity {
    public string Text;

    public AreaCompleteTitle(Vector2 position, string text, float scale) : base(position) {
        Text = text;
    }
}

public class AreaComplete : Scene {
    public Session Session;
    public AreaCompleteTitle title;

    public AreaComplete(Session session) {
        Session = session;
        title = new AreaCompleteTitle(new Vector2(960f, 200f), Dialog.Clean("areacomplete_" + session.Area.Mode), 2.5f);
    }
}

public class CompleteRenderer {
    public class ImageLayer {
        public void Render() {
        }
    }
}

public class OuiJournal : Entity {
    public List<OuiJournalPage> Pages = new List<OuiJournalPage>();

    public IEnumerator orig_Enter() {
        // Only the progress page is added, with no waiting, whereas the game's journal also builds
        // its cover and its other pages and animates opening.
        Pages.Clear();
        Pages.Add(new OuiJournalProgress(this));
        yield break;
    }
}

public class OuiJournalPage {
    public abstract class Cell {
    }

    public class TextCell : Cell {
        public string Text;

        /// <summary>
        /// Justify, scale, color and width are dropped; only the text is kept, whereas the game's
        /// cell keeps all of them for layout and drawing.
        /// </summary>
        public TextCell(string text, Vector2 justify, float scale, Color color, float width = 0f, bool forceWidth = false) {
            Text = text;
        }
    }

    public class IconCell : Cell {
        public string Icon;

        public IconCell(string icon, float width = 0f) {
            Icon = icon;
        }
    }

    public class EmptyCell : Cell {
        public EmptyCell(float width) {
        }
    }

    public class Row {
        public List<Cell> Entries = new List<Cell>();

        public Row Add(Cell entry) {
            Entries.Add(entry);
            return this;
        }
    }

    public class Table {
        public List<Row> Rows = new List<Row>();

        public Row AddRow() {
            Row row = new Row();
            Rows.Add(row);
            return row;
        }

        public void Render(Vector2 position) {
        }
    }

    public OuiJournalPage(OuiJournal journal) {
    }

    public virtual void Redraw(VirtualRenderTarget buffer) {
    }
}

public class OuiJournalProgress : OuiJournalPage {
    public OuiJournalProgress(OuiJournal journal) : base(journal) {
    }
}

}
