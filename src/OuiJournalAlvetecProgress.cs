using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.FenriTo;

/// <summary>
/// The journal's progress page for this level set: one row per chapter with its name, its
/// strawberries, the intro cars found out of the chapter's total, and a golden mark for each mode
/// that has a golden full clear.
/// </summary>
public class OuiJournalAlvetecProgress : OuiJournalPage {
    public Table table;

    public OuiJournalAlvetecProgress(OuiJournal journal) : base(journal) {
        Vector2 justify = new Vector2(0.5f, 0.5f);
        Color color = Color.Black * 0.6f;
        FenriToModuleSaveData save = FenriToModule.AlvetecSaveData;
        LevelSetStats stats = SaveData.Instance.LevelSets.Find(set => Util.IsAlvetec(set.Name));
        table = new Table();
        for (int i = 0; i <= stats.MaxArea; i++) {
            AreaData area = AreaData.Areas[stats.AreaOffset + i];
            Session session = new Session(new AreaKey(area.ID));
            int cars = save.GetStats(Util.GetAlvetecLevelName(area.SID), AreaMode.Normal)?.IntroCars.Count ?? 0;
            Row row = table.AddRow()
                .Add(new TextCell(Dialog.Clean(area.Name), new Vector2(0f, 0.5f), 0.6f, color))
                .Add(new TextCell(stats.Areas[i].TotalStrawberries.ToString(), justify, 0.5f, color))
                .Add(new TextCell($"{cars}/{session.TotalIntroCarInLevel()}", justify, 0.5f, color));
            for (int mode = 0; mode < area.Mode.Length; mode++) {
                row.Add(save.IsGoldenFullClear(area.SID, (AreaMode)mode) ? new IconCell("goldberry") : new EmptyCell(64f));
            }
        }
    }

    public override void Redraw(VirtualRenderTarget buffer) {
        base.Redraw(buffer);
        table.Render(new Vector2(60f, 20f));
    }
}
