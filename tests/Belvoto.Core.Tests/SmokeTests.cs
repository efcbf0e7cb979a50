using Belvoto.Core.Models;
using Belvoto.Core.ViewModels;

namespace Belvoto.Core.Tests;

public class SmokeTests
{
    [Fact]
    public async Task A_region_run_ends_translated()
    {
        using var h = new Harness();
        h.Install("deen");
        h.Registrar.Apply(h.Settings.Load());
        h.Coordinator.Start();
        h.Ocr.Lines = [Harness.Line("Das ist ein deutscher Satz über das Wetter heute.", 10, 10)];
        h.Hotkeys.Press(AppSettings.DefaultTranslateRegion);
        var overlay = Assert.Single(h.Presenter.Shown);
        overlay.MouseDown(new DipPoint(100, 100));
        overlay.MouseMove(new DipPoint(700, 300));
        overlay.MouseUp(new DipPoint(700, 300));
        await h.Coordinator.CurrentRun;
        Assert.Equal(CaptureState.ShowingResult, h.Coordinator.State);
        Assert.StartsWith("[en] ", Assert.Single(h.Coordinator.CurrentTranslation).Text);
        Assert.IsType<PillStatus.Done>(h.Pill.Status);
        Assert.Single(h.History.Records);
    }
}
