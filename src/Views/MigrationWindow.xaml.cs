/*
 * Shows a migration plan for a profile and lets the user pick which fixes to apply. The
 * constructor reads the plan's flags to show only the option cards that apply, and pre-ticks each
 * shown option. It also fills in text built from the plan's rule names, app files and counts. The
 * button and Escape handlers set Result and close the dialog. After ShowDialog returns, the caller
 * reads Result, and when it is Apply also SelectedOptions, whose flags are masked by the plan so
 * an option the plan does not offer can never be reported as chosen.
 */
using System.Windows;
using LiteVpn.Models;
using static LiteVpn.Services.V1Migration;

namespace LiteVpn.Views;

public partial class MigrationWindow : Window
{
    /// <summary>
    /// The user's choice. Later and Dismiss both close without applying. The code only keeps them
    /// apart so the caller can treat them differently.
    /// </summary>
    public enum Decision
    {
        Later,
        Dismiss,
        Apply
    }

    private readonly Plan _plan;

    /// <summary>
    /// Starts as Later, so closing the window any way the handlers below do not cover still reports
    /// Later.
    /// </summary>
    public Decision Result { get; private set; } = Decision.Later;

    /// <summary>
    /// Filled only by BtnApply_Click, so it is meaningful only when Result is Apply.
    /// </summary>
    public Options SelectedOptions { get; } = new();

    public MigrationWindow(Plan plan, Window owner)
    {
        InitializeComponent();
        _plan = plan;
        // A null owner is allowed; the window then simply has no owner.
        if (owner != null) Owner = owner;

        TxtSubtitle.Text =
            $"В наборе «{plan.ProfileName}» найдены настройки старого формата. Выберите, что перенести — " +
            "это применится сразу без потери данных.";

        CardOptApps.Visibility = plan.CanMigrateApps ? Visibility.Visible : Visibility.Collapsed;
        ChkMigrateApps.IsChecked = plan.CanMigrateApps;
        if (plan.CanMigrateApps)
        {
            var modeLabel = plan.TargetAppsMode == AppGateMode.AllExcept
                ? "«Все, кроме выбранных» (напрямую мимо VPN)"
                : "«Только выбранные» (через VPN)";
            var rules = string.Join(", ", plan.ProcessRulesToMove.Select(r => r.RuleRemarks));
            TxtAppsDesc.Text =
                $"Правила программ ({rules}) переедут в раздел «Приложения» в режим {modeLabel}, " +
                "а из списка маршрутов исчезнут.";
            // Lists at most eight file names. For example, 11 apps show the first eight followed
            // by " и ещё 3".
            var files = plan.AppsToAdd.Take(8).Select(a => a.File).ToList();
            var extra = plan.AppsToAdd.Count > 8 ? $" и ещё {plan.AppsToAdd.Count - 8}" : "";
            TxtAppsList.Text = string.Join(", ", files) + extra;
        }

        CardOptRu.Visibility = plan.NeedsRuBypassFix ? Visibility.Visible : Visibility.Collapsed;
        ChkFixRu.IsChecked = plan.NeedsRuBypassFix;
        if (plan.NeedsRuBypassFix)
        {
            var problems = new List<string>();
            if (plan.NeedsDomainStrategyFix)
                problems.Add("стратегия доменов «AsIs» не даёт правилу geoip:ru срабатывать на доменах");
            if (plan.NeedsCategoryRuRule)
                problems.Add("нет общего списка российских сайтов (geosite:category-ru)");
            TxtRuDesc.Text =
                $"Сейчас {string.Join(" и ", problems)} — поэтому .ru-сайты вроде СДЭК и Wildberries " +
                "приходилось вписывать вручную. Добавим готовый пакет РФ и включим IPIfNonMatch.";
        }

        CardOptMerge.Visibility = plan.CanConsolidateDomains ? Visibility.Visible : Visibility.Collapsed;
        ChkMergeDomains.IsChecked = plan.CanConsolidateDomains;
        if (plan.CanConsolidateDomains)
        {
            var fragmentedSample = string.Join(", ", plan.FragmentedRuleNames.Take(5));
            var steps = new List<string>();
            // The merge step is offered only when at least two fragmented rules exist; a single
            // rule has nothing to merge with.
            if (plan.FragmentedRuleNames.Count >= 2) steps.Add($"сольём {fragmentedSample} в один понятный список «Мои сайты напрямую»");
            if (plan.DuplicateDomainCount > 0) steps.Add($"уберём дубли ({plan.DuplicateDomainCount})");
            // Capitalises the first step and joins a possible second one. For example, steps
            // "сольём A, B …" and "уберём дубли (3)" become "Сольём A, B … и уберём дубли (3).".
            // With no steps, a generic cleanup sentence is used instead.
            TxtMergeDesc.Text = steps.Count > 0
                ? char.ToUpper(steps[0][0]) + steps[0][1..] + (steps.Count > 1 ? " и " + steps[1] : "") + "."
                : "Очистим лишние записи, чтобы список стал компактным.";

            // The prune checkbox is shown and pre-ticked only when redundant .ru/.рф domains were
            // counted.
            ChkPruneRu.Visibility = plan.RedundantRuDomainCount > 0 ? Visibility.Visible : Visibility.Collapsed;
            ChkPruneRu.IsChecked = plan.RedundantRuDomainCount > 0;
            if (plan.RedundantRuDomainCount > 0)
            {
                TxtPruneRu.Text = $"Убрать {plan.RedundantRuDomainCount} обычных .ru/.рф — они пойдут напрямую автоматически";
            }
        }

        if (plan.KeptComplexProcessRules.Count > 0)
        {
            TxtKeptNote.Text =
                $"Сложные правила ({string.Join(", ", plan.KeptComplexProcessRules)}) " +
                "останутся в «Маршрутах» без изменений.";
            TxtKeptNote.Visibility = Visibility.Visible;
        }
    }

    private void BtnApply_Click(object sender, RoutedEventArgs e)
    {
        // Each flag needs both the plan to allow the option and its checkbox to be ticked; a null
        // IsChecked counts as unticked.
        SelectedOptions.MigrateApps = _plan.CanMigrateApps && (ChkMigrateApps.IsChecked ?? false);
        SelectedOptions.FixRuBypass = _plan.NeedsRuBypassFix && (ChkFixRu.IsChecked ?? false);
        SelectedOptions.ConsolidateDomains = _plan.CanConsolidateDomains && (ChkMergeDomains.IsChecked ?? false);
        // Pruning is gated on the checkbox being visible rather than on a plan flag.
        SelectedOptions.PruneRedundantRuDomains = ChkPruneRu.Visibility == Visibility.Visible && (ChkPruneRu.IsChecked ?? false);

        // Pruning alone is not enough to apply: if none of the three main options is chosen, the
        // dialog closes as Later even when the prune box is ticked.
        if (!SelectedOptions.MigrateApps && !SelectedOptions.FixRuBypass && !SelectedOptions.ConsolidateDomains)
        {
            Result = Decision.Later;
            DialogResult = false;
            return;
        }
        Result = Decision.Apply;
        DialogResult = true;
    }

    private void BtnDismiss_Click(object sender, RoutedEventArgs e)
    {
        Result = Decision.Dismiss;
        DialogResult = false;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        Result = Decision.Later;
        DialogResult = false;
    }

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Escape is marked handled and treated like Cancel, returning Later.
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            e.Handled = true;
            Result = Decision.Later;
            DialogResult = false;
        }
    }
}
