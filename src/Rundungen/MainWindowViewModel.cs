/*
 * Drives a WPF window that rounds the summed postings of one Kostenstelle to a multiple of 100 or
 * 1000. It does this by adding correction postings through a ChannelExecutor service client.
 * Connection data comes from saved settings or, when no URL is saved, from the config files of an
 * installed telroVik client. Connecting must succeed first: it creates the channelExecutor, reads
 * the system year and loads the Kostenstelle list. Execution then deletes the postings of the
 * chosen basis that have no PlanstandDatum and creates one correction per Kostenart.
 * ConnectionStatus and ExecutionStatus gate the commands, and cts lets closing the window cancel a
 * run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Xml;
using Telrovik.BusinessObjects.Business;
using Telrovik.BusinessObjects.Business.Kostenart;
using Telrovik.BusinessObjects.Business.Kostenstelle;
using Telrovik.BusinessObjects.Business.Kostenträger;
using Telrovik.BusinessObjects.Controlling;
using Telrovik.BusinessObjects.Controlling.Finanzcontrolling;
using Telrovik.BusinessObjects.Controlling.Finanzcontrolling.Buchungen;
using Telrovik.Rundungen.Presentation;

namespace Telrovik.Rundungen
{
  internal class MainWindowViewModel : INotifyPropertyChanged, IShowWindowDataContext, IHasClosingHandler
  {
    /// <summary>
    /// Created by OnConnect and used by every later service call, so execution must not run before
    /// a successful connect.
    /// </summary>
    private ChannelExecutor channelExecutor;
    private string serviceUrl;
    private string spnIdentity;
    private string upnIdentity;
    private Status connectionStatus;
    private IEnumerable<KostenstelleListDto> kostenstelles;
    private KostenstelleListDto kostenstelle;
    private int target;
    private BasisDto.BasisType basisType;
    /// <summary>
    /// System year reported by the server on connect; it stays 0 until then and feeds the year of
    /// Basis.
    /// </summary>
    private int sysYear;
    private Status executionStatus;
    private double progress;
    /// <summary>
    /// Exists only while OnExecution runs; it is set to null in its finally block, which is why
    /// OnClose uses a null-conditional cancel.
    /// </summary>
    private CancellationTokenSource cts;
    private Func<Object, Boolean?> showDialog;

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Restores the last used URL, identities, target and basis from user settings before the
    /// commands are built.
    /// </summary>
    public MainWindowViewModel()
    {
      ServiceUrl = Properties.Settings.Default.ServiceUrl;
      SpnIdentity = Properties.Settings.Default.SpnIdentity;
      UpnIdentity = Properties.Settings.Default.UpnIdentity;
      Target = Properties.Settings.Default.Target;
      BasisType = (BasisDto.BasisType) Properties.Settings.Default.BasisType;

      // With no saved URL, falls back to the installed client's config; any value not found there
      // stays null.
      if (String.IsNullOrEmpty(ServiceUrl))
        OnImportConnectionDataFromTelrovik(null);

      IdentitySettingsCommand = new RelayCommand(OnIdentitySettings, _ => ConnectionStatus != Status.Running);
      ImportConnectionDataFromTelrovikCommand = new RelayCommand(OnImportConnectionDataFromTelrovik, _ => ConnectionStatus != Status.Running);
      ConnectCommand = new RelayCommand(OnConnect, _ => ConnectionStatus != Status.Running);
      // Execution needs a successful connection, a selected Kostenstelle and no run in progress.
      ExecutionCommand = new RelayCommand(OnExecution, _ => IsExecutionEnabled && Kostenstelle != null && ExecutionStatus != Status.Running);
    }

    public string ServiceUrl
    {
      get => serviceUrl;
      set
      {
        if (String.Equals(serviceUrl, value, StringComparison.Ordinal))
          return;
        serviceUrl = value;
        OnPropertyChanged(nameof(ServiceUrl));
      }
    }

    public String SpnIdentity
    {
      get => spnIdentity;
      set
      {
        if (String.Equals(spnIdentity, value, StringComparison.Ordinal))
          return;
        spnIdentity = value;
        OnPropertyChanged(nameof(SpnIdentity));
      }
    }

    public String UpnIdentity
    {
      get => upnIdentity;
      set
      {
        if (String.Equals(upnIdentity, value, StringComparison.Ordinal))
          return;
        upnIdentity = value;
        OnPropertyChanged(nameof(UpnIdentity));
      }
    }

    public ICommand IdentitySettingsCommand { get; }

    private void OnIdentitySettings(object parameter)
    {
      // ShowDialog must have been assigned by the view before this command runs, because it is
      // invoked without a null check.
      var identitySettings = new IdentitySettings(SpnIdentity, UpnIdentity);
      var result = ShowDialog(identitySettings);

      if (result == true)
      {
        // Both identities are cleared first so that at most one of them is set afterwards; an SPN
        // wins over a UPN when the dialog reports both.
        SpnIdentity = null;
        UpnIdentity = null;

        if (identitySettings.HasSpnIdentity)
          SpnIdentity = identitySettings.SpnIdentity;
        else if (identitySettings.HasUpnIdentity)
          UpnIdentity = identitySettings.UpnIdentity;
      }
    }

    public ICommand ImportConnectionDataFromTelrovikCommand { get; }

    private void OnImportConnectionDataFromTelrovik(object parameter)
    {
      GetConnectionDataFromTelrovik(out var url, out var spnIdentity, out var upnIdentity);
      this.ServiceUrl = url;
      this.SpnIdentity = spnIdentity;
      this.UpnIdentity = upnIdentity;
    }

    private static void GetConnectionDataFromTelrovik(out string url, out string spnIdentity, out string upnIdentity)
    {
      var assemblyVersion = typeof(KostenartDto).Assembly.GetName().Version;
      var localPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
        "ELNERO_Systemhaus_GmbH\\telroVik.exe_StrongName_zkv2ipwujfgtsh0oeicsra5jzmorvyap", 
        $"{assemblyVersion.Major}.{assemblyVersion.Minor}.0.0", 
        "user.config");
      var globalPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "telroVik\\Client\\telroVik.exe.config");

      string urlValue = null, spnValue = null, upnValue = null;

      // The global config is read first for URL, SPN and UPN; the per-user file is read second and
      // may only replace the URL.
      ReadConfig(globalPath, path =>
      {
        urlValue = path("/configuration/userSettings/Telrovik.Client.Properties.Settings/setting[@name='URL']/value/text()");
        spnValue = path("/configuration/applicationSettings/Telrovik.Client.Properties.Settings/setting[@name='SpnIdentity']/value/text()");
        upnValue = path("/configuration/applicationSettings/Telrovik.Client.Properties.Settings/setting[@name='UpnIdentity']/value/text()");
      });
      ReadConfig(localPath, path =>
      {
        var value = path("/configuration/userSettings/Telrovik.Client.Properties.Settings/setting[@name='URL']/value/text()");
        // A missing or empty per-user URL keeps the global value instead of overwriting it with
        // null.
        if (value != null)
          urlValue = value;
      });

      void ReadConfig(String path, Action<Func<String, String>> action)
      {
        // A missing file is skipped silently, leaving the values null.
        if (File.Exists(path))
        {
          using (var stream = File.OpenRead(path))
          {
            var doc = new XmlDocument();
            doc.Load(stream);
            action(x =>
            {
              var value = doc.SelectSingleNode(x);
              // Absent nodes and empty text both come back as null, so callers only need one
              // check.
              if (String.IsNullOrEmpty(value?.Value))
                return null;
              return value.Value;
            });
          }
        }
      }

      url = urlValue;
      spnIdentity = spnValue;
      upnIdentity = upnValue;
    }

    public ICommand ConnectCommand { get; }

    private async void OnConnect(object parameter)
    {
      ConnectionStatus = Status.Running;
      try
      {
        channelExecutor = new ChannelExecutor(ServiceUrl, SpnIdentity, UpnIdentity);

        // IsAdmin is a synchronous property, so it runs on a pool thread to keep the UI responsive
        // while the server answers.
        var isAdmin = await Task.Run(() => channelExecutor.IsAdmin);
        if (!isAdmin)
          throw new InvalidOperationException("Sie können den Plan nur runden, wenn ihr Benutzer Administratorrechte besitzt.");

        var settings = await channelExecutor.GetSettingsAsync();
        

        this.sysYear = settings.SystemYear;

        var baseObjects = await channelExecutor.GetBaseObjectsAsync();
        // Only KostenstelleListDto entries are kept, sorted by Nummer for the selection list.
        this.Kostenstelles = baseObjects.Kostenstellen
          .OfType<KostenstelleListDto>()
          .OrderBy(k => k.Nummer)
          .ToArray();

        this.ConnectionStatus = Status.OK;
      }
      catch (CommunicationException ex)
      {
        this.ConnectionStatus = Status.Error;
        MessageBox.Show($"Die Verbindung zum telroVik-Server konnte nicht hergestellt werden.{Environment.NewLine}{ex.Message}", "Fehler beim Herstellen der Verbindung", MessageBoxButton.OK, MessageBoxImage.Hand);
        // Each failure path returns before the settings below are saved, so only connection data
        // that worked is persisted.
        return;
      }
      catch (TimeoutException)
      {
        this.ConnectionStatus = Status.Error;
        MessageBox.Show("Der telroVik-Server antwortet nicht. Möglicherweise ist die angegebene Adresse falsch oder der Server nicht gestartet.", "Fehler beim Herstellen der Verbindung", MessageBoxButton.OK, MessageBoxImage.Hand);
        return;
      }
      catch (Exception ex)
      {
        this.ConnectionStatus = Status.Error;
        MessageBox.Show(ex.Message, "Fehler beim Herstellen der Verbindung", MessageBoxButton.OK, MessageBoxImage.Hand);
        return;
      }
      finally
      {
        // Runs on success and failure so WPF re-queries CanExecute of all commands now that the
        // status is no longer Running.
        CommandManager.InvalidateRequerySuggested();
      }

      Properties.Settings.Default.ServiceUrl = ServiceUrl;
      Properties.Settings.Default.SpnIdentity = SpnIdentity;
      Properties.Settings.Default.UpnIdentity = UpnIdentity;
      Properties.Settings.Default.Save();

      // Reselects the previously chosen Kostenstelle by its saved Id; if it no longer exists the
      // selection is left unchanged.
      var kostenstelle = Kostenstelles.FirstOrDefault(k => k.Id == Properties.Settings.Default.KostenstelleId);
      if (kostenstelle != null)
        Kostenstelle = kostenstelle;
    }

    public Status ConnectionStatus
    {
      get => connectionStatus;
      private set
      {
        if (connectionStatus == value)
          return;
        connectionStatus = value;
        // IsExecutionEnabled is derived from this status, so bindings to it are refreshed too.
        OnPropertyChanged(nameof(IsExecutionEnabled));
        OnPropertyChanged(nameof(ConnectionStatus));
      }
    }

    public IEnumerable<KostenstelleListDto> Kostenstelles
    {
      get => kostenstelles;
      private set
      {
        if (Equals(kostenstelles, value))
          return;
        kostenstelles = value;
        OnPropertyChanged(nameof(Kostenstelles));
      }
    }

    public KostenstelleListDto Kostenstelle
    {
      get => kostenstelle;
      set
      {
        if (Equals(kostenstelle, value))
          return;
        kostenstelle = value;
        OnKostenstelleChanged();
        OnPropertyChanged(nameof(Kostenstelle));
      }
    }

    private void OnKostenstelleChanged()
    {
      // A cleared selection is saved as Id 0.
      Properties.Settings.Default.KostenstelleId = Kostenstelle?.Id ?? 0;
      Properties.Settings.Default.Save();
    }

    public Int32 Target
    {
      get => target;
      private set
      {
        if (target == value)
          return;
        target = value;
        // Both radio-button properties depend on Target, so both are notified before the new value
        // is saved.
        OnPropertyChanged(nameof(IsTarget100));
        OnPropertyChanged(nameof(IsTarget1000));
        OnTargetChanged();
        OnPropertyChanged(nameof(Target));
      }
    }

    private void OnTargetChanged()
    {
      Properties.Settings.Default.Target = Target;
      Properties.Settings.Default.Save();
    }


    public Boolean IsTarget100
    {
      get => Target == 100;
      // Setting false only re-raises the notification; the target changes when the other option is
      // set to true.
      set
      {
        if (IsTarget100 == value)
          return;
        if (value)
          Target = 100;
        OnPropertyChanged(nameof(IsTarget100));
      }
    }

    public Boolean IsTarget1000
    {
      get => Target == 1000;
      // Setting false only re-raises the notification; the target changes when the other option is
      // set to true.
      set
      {
        if (IsTarget1000 == value)
          return;
        if (value)
          Target = 1000;
        OnPropertyChanged(nameof(IsTarget1000));
      }
    }

    public BasisDto.BasisType BasisType
    {
      get => basisType;
      private set
      {
        if (basisType == value)
          return;
        basisType = value;
        // The flags and Basis are derived from the type and are refreshed before the value is
        // saved to settings.
        OnPropertyChanged(nameof(IsBasisForecast));
        OnPropertyChanged(nameof(IsBasisPlan));
        OnPropertyChanged(nameof(Basis));
        OnBasisTypeChanged();
        OnPropertyChanged(nameof(BasisType));
      }
    }

    private void OnBasisTypeChanged()
    {
      Properties.Settings.Default.BasisType = (Int32) BasisType;
      Properties.Settings.Default.Save();
    }

    public bool IsBasisForecast
    {
      get => BasisType == BasisDto.BasisType.Forecast;
      set
      {
        if (IsBasisForecast == value)
          return;
        if (value)
          BasisType = BasisDto.BasisType.Forecast;
        OnPropertyChanged(nameof(IsBasisForecast));
      }
    }

    public bool IsBasisPlan
    {
      get => BasisType == BasisDto.BasisType.Plan;
      set
      {
        if (IsBasisPlan == value)
          return;
        if (value)
          BasisType = BasisDto.BasisType.Plan;
        OnPropertyChanged(nameof(Basis));
        OnPropertyChanged(nameof(IsBasisPlan));
      }
    }

    /// <summary>
    /// Plan uses the year after the system year and Forecast the system year itself, e.g. system
    /// year 2024 gives Plan 2025. A new BasisDto is built on every read.
    /// </summary>
    private BasisDto Basis => new BasisDto(BasisType,  this.sysYear + (IsBasisPlan ? 1 : 0));

    public ICommand ExecutionCommand { get; }

    private async void OnExecution(object parameter)
    {
      // Progress runs from 0 to 1: deletion fills the first half and creation the second, or
      // creation fills all of it when nothing was deleted.
      Progress = 0;
      ExecutionStatus = Status.Running;
      try
      {
        cts = new CancellationTokenSource();

        var buchungen = await channelExecutor.GetExistingBuchungenAsync(Basis);
        // Splits the postings by whether they carry a PlanstandDatum: those without one are
        // deleted, those with one are kept and their sums subtracted later.
        var buchungenByPlanstand = buchungen.GroupBy(b => b.PlanstandDatum.HasValue).ToDictionary(g => g.Key, g => g.AsEnumerable());

        IEnumerable<PlanungsbuchungDto> buchungenToDelete;
        if (buchungenByPlanstand.TryGetValue(false, out buchungenToDelete))
        {
          var deleteProgress = new Progress<double>(p => Progress = p / 2);
          await DeleteExistingBuchungen(buchungenToDelete, deleteProgress, cts.Token);
        }
        else
          buchungenToDelete = Array.Empty<PlanungsbuchungDto>();

        Thread.Sleep(1000);

        IEnumerable<PlanungsbuchungDto> existingBuchungen;
        if (!buchungenByPlanstand.TryGetValue(true, out existingBuchungen))
          existingBuchungen = Array.Empty<PlanungsbuchungDto>();
          
          // The false group only exists when it has elements, so Any() is false only when no
          // deletions happened.
          var createProgress = new Progress<double>(buchungenToDelete.Any()
          ? p => Progress = 0.5 + (p / 2)
          : p => Progress = p);

        await CreateNewBuchungen(existingBuchungen, createProgress, cts.Token);

        ExecutionStatus = Status.OK;
      }
      catch (TaskCanceledException)
      {
        // Cancellation from OnClose ends here and resets the status to NotStarted instead of
        // reporting an error.
        ExecutionStatus = Status.NotStarted;
      }
      catch (Exception ex)
      {
        // Unwraps reflection wrappers so the message box shows the underlying error text.
        if (ex is TargetInvocationException tiex)
          ex = tiex.InnerException;

        ExecutionStatus = Status.Error;
        MessageBox.Show($"Der Plan konnte nicht gerundet werden.{Environment.NewLine}{ex.Message}", "Fehler beim Runden des Plans", MessageBoxButton.OK, MessageBoxImage.Hand);
      }
      finally
      {
        cts = null;
        CommandManager.InvalidateRequerySuggested();
      }
    }

    private async Task DeleteExistingBuchungen(IEnumerable<PlanungsbuchungDto> buchungen, IProgress<double> progress, CancellationToken cancellationToken)
    {
      var current = 0;
      // Counting up front gives a 0..1 ratio; with no postings the loop never runs and no progress
      // is reported.
      double total = buchungen.Count();
      foreach (var buchung in buchungen)
      {
        await channelExecutor.DeleteBuchungAsync(buchung);

        progress.Report((++current) / total);
        // Cancellation is checked only after each delete completes, so a requested stop never
        // interrupts a running call.
        if (cancellationToken.IsCancellationRequested)
          throw new TaskCanceledException();
      }
    }

    private async Task CreateNewBuchungen(IEnumerable<PlanungsbuchungDto> existingBuchungen, IProgress<double> progress, CancellationToken cancellationToken)
    {
      // Sums the kept postings' Betrag per Kostenart Id so they can be subtracted from the server
      // sums below.
      var existingSums = existingBuchungen.GroupBy(b => b.Kostenart.Id).ToDictionary(g => g.Key, g => g.Sum(b => b.Betrag));

      var sums = await channelExecutor.GetRelevantSumsAsync(Basis);
      if (!sums.Values.Any())
      {
        // With no values the method returns normally, so OnExecution still reports the run as OK.
        MessageBox.Show("In der ausgewählten Basis sind keine Buchungen vorhanden.", "Keine Buchungen", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        return;
      }

      var kostenarten = sums.AGroupObjects.OfType<KostenartListDto>().ToDictionary(k => k.Id);
      var kostenträger = sums.BGroupObjects.OfType<KostenträgerListDto>().ToDictionary(k => k.Id);

      // Each Kostenart's values are summed; an AGroupId that is null or not in AGroupObjects makes
      // this lookup throw.
      var kostenartSums = sums.Values.GroupBy(v => v.AGroupId).Select(g =>
        {
          var kostenart = kostenarten[g.Key.Value];
          KostenträgerListDto topKostenträger = null;
          if (kostenart.Kostenträgerrelevanz == Kostenträgerrelevanz.Relevant)
          {
            // Picks the Kostenträger of the single largest value that has a BGroupId; this is only
            // needed when the Kostenart is Kostenträger-relevant.
            var topKostenträgerId = g.OrderByDescending(v => v.Value)
                .FirstOrDefault(v => v.BGroupId.HasValue)?.BGroupId;
            if (topKostenträgerId == null)
              throw new InvalidOperationException($"Für die Kostenart {kostenart} konnte nicht bestimmt werden, welches der häufigste Kostenträger ist.");
            topKostenträger = kostenträger[topKostenträgerId.Value];
          }

          return (sum: g.Sum(v => v.Value), kostenart: kostenart, topKostenträger);
        }).ToArray();

      var current = 0;
      foreach (var (sum, kostenart, topKostenträger) in kostenartSums)
      {
        // When no kept postings exist for the Kostenart, existingSum stays 0 and the formula below
        // uses the raw sum.
        var newSum = sum;
        // bestehende Buchungen von der neuen Summe abziehen
        if (existingSums.TryGetValue(kostenart.Id, out var existingSum))
          newSum -= existingSum;

        // Decimal Math.Round rounds midpoints to even. Example with Target 100, sum 12,345 and no
        // kept postings: 123.45 rounds to 123, giving 12,300 minus 12,345, a correction of -45.
        // With sum 12,350, 123.5 rounds to 124, giving +50. With sum 12,340 and kept postings of
        // 40, newSum is 12,300 and the correction is -40.
        var correctionValue = (Math.Round(newSum / this.Target) * this.Target) - newSum - existingSum;
        // A Kostenart already at a multiple of the target gets no new posting but still advances
        // the progress.
        if (correctionValue != decimal.Zero)
        {
          var artikel = default(int?);
          if (kostenart.Artikelplanung)
          {
            var buchungen = await channelExecutor.GetArtikelbuchungen(Basis, kostenart.Id);
            // Chooses the Artikel with the highest Betrag total among plan postings, falling back
            // to forecast postings when no plan postings exist.
            artikel = buchungen.OfType<ArtikelplanbuchungDto>().GroupBy(b => b.Artikel.Id).OrderByDescending(g => g.Sum(b => b.Betrag)).FirstOrDefault()?.Key
              ?? buchungen.OfType<ArtikelforecastbuchungDto>().GroupBy(b => b.Artikel.Id).OrderByDescending(g => g.Sum(b => b.Betrag)).FirstOrDefault()?.Key;
            if (artikel == null)
              throw new InvalidOperationException($"Für die Kostenart {kostenart} konnte nicht bestimmt werden, welches der am häufigsten verwendete Artikel ist.");
          }
          await channelExecutor.CreateBuchungAsync(Basis, kostenart, Kostenstelle, topKostenträger, artikel, correctionValue);
        }
        // The progress fraction is taken over Kostenarten, not postings.
        progress.Report(++current / (double)kostenartSums.Count());
        if (cancellationToken.IsCancellationRequested)
          throw new TaskCanceledException();
      }
    }

    public Status ExecutionStatus
    {
      get => executionStatus;
      private set
      {
        if (executionStatus == value)
          return;
        executionStatus = value;
        OnPropertyChanged(nameof(IsExecuting));
        OnPropertyChanged(nameof(ExecutionStatus));
      }
    }

    public Boolean IsExecutionEnabled => ConnectionStatus == Status.OK;

    public Boolean IsExecuting => ExecutionStatus == Status.Running;

    public Double Progress
    {
      get => progress;
      private set
      {
        if (progress == value)
          return;
        progress = value;
        OnPropertyChanged(nameof(Progress));
      }
    }

    /// <summary>
    /// Returns whether the window may close. During a run the user must confirm; confirming
    /// requests cancellation, which takes effect after the current service call.
    /// </summary>
    public bool OnClose(object sender)
    {
      if (IsExecuting)
      {
        if (MessageBox.Show("Der Rundungsvorgang ist gerade aktiv.\nMöchten Sie den Vorgang abbrechen?", "Vorgang aktiv", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
          cts?.Cancel();
          return true;
        }
        return false;
      }
      return true;
    }

    public Func<Object, Boolean?> ShowDialog
    {
      private get => showDialog;
      set
      {
        if (Equals(showDialog, value))
          return;
        showDialog = value;
        OnPropertyChanged(nameof(ShowDialog));
      }
    }

    private void OnPropertyChanged(string propertyName) => OnPropertyChanged(new PropertyChangedEventArgs(propertyName));

    protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
    {
      // A null argument throws ArgumentNullException even when nobody is subscribed.
      PropertyChanged?.Invoke(this, eventArgs ?? throw new ArgumentNullException(nameof(eventArgs)));
    }
  }
}
