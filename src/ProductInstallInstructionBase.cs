/*
 * Runs an install, reinstall, update or uninstall for one product by building the action list for
 * the current Status and running the actions in order, with each action's progress range ending
 * where the next one starts. Afterwards it runs PostActions on a background thread with a time
 * limit, or deletes the uninstall directories. Subclasses supply the description, the action lists
 * for each status, the shortcuts and the requirements. Status and InstructionProcessor must be set
 * before DoActions, because InitActions and every step report through the processor.
 * RollbackActions starts undoing from the actionNumber that DoActions left behind.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using InstInterface.InstallerActions;
using InstInterface.Requirements;
using System.Threading;

namespace InstInterface
{
  /// <summary>
  /// Базовый класс для инструкции к установке компонента
  /// </summary>
  public abstract class ProductInstallInstructionBase : IProductInstallInstruction, IComparable
  {
    protected List<InstallerAction> actions = new List<InstallerAction>();
    protected List<ProductShortcut> shortcuts = new List<ProductShortcut>();
    protected List<ILicense> licenses = new List<ILicense>();
    protected Dictionary<string, string> customParams = new Dictionary<string, string>();
    /// <summary>
    /// Index of the action currently running. DoActions advances it only after an action succeeds,
    /// so after a failure it still points at the failed action, and RollbackActions starts undoing
    /// there.
    /// </summary>
    protected int actionNumber;
    protected int percens;

    #region IProductInstallInstruction implementation

    private IProductInstallInstructionProcessor _processor;
    public IProductInstallInstructionProcessor InstructionProcessor
    {
      get { return _processor; }
      set { _processor = value; }
    }

    public List<ILicense> Licenses
    {
      get { return licenses; }
    }

    private string _saleId;
    public string SaleId 
    {
      get
      {
        return _saleId;
      }
      set
      { 
        _saleId = value;
      }
    }

    private bool _isDeleteProductDir;
    /// <summary>
    /// Удалять продукт из папки Program Files
    /// </summary>
    public bool UninstallIsDeleteFromProgramFiles
    {
      get { return _isDeleteProductDir; }
      set { _isDeleteProductDir = value; }
    }

    private bool _isDeleteProductAppDataDir;
    /// <summary>
    /// Удалят данные о продукте на AppData
    /// </summary>
    public bool UninstallIsDeleteFromAppData
    {
      get { return _isDeleteProductAppDataDir; }
      set { _isDeleteProductAppDataDir = value; }
    }

    private bool _overwriteFiles;
    /// <summary>
    /// Setting the flag updates every ExtractFilesAction already in the list. Actions added later
    /// by InitActions are not touched here.
    /// </summary>
    public bool OverwriteFiles
    {
      get { return _overwriteFiles; }
      set
      {
        _overwriteFiles = value;
        foreach (var action in actions)
        {
          var fileAction = action as ExtractFilesAction;
          if (fileAction != null)
            fileAction.Overwrite = _overwriteFiles;
        }
      }
    }

    /// <summary>
    /// Дериктория для установки продукта: Program files\Locale\Name\Ver
    /// </summary>
    public string InstallProductPath
    {
      // Example: InstallPath "C:\Program Files", Locale "ru", Name "App" and Version "1.0" give
      // "C:\Program Files\ru\App\1.0". A null Locale leaves an empty segment.
      get
      {
        var description = ProductDescription;
        return string.Format("{0}\\{1}\\{2}\\{3}", InstructionProcessor.InstallPath, description.Locale, description.Name, description.Version);
      }
    }

    public List<ProductShortcut> ProductShortcuts
    {
      get { return shortcuts; }
    }

    /// <summary>
    /// Удаляемый продукт (для режима обновления)
    /// </summary>
    private ProductDescription _updatedProduct;
    public ProductDescription UpdatedProduct
    {
      get { return _updatedProduct; }
      set { _updatedProduct = value; }
    }

    private bool _importOldSettings;
    public bool ImportOldSettings
    {
      get { return _importOldSettings; }
      set { _importOldSettings = value; }
    }
    private string _oldExternalAssembliesPath = string.Empty;
    public string OldExternalAssembliesPath
    {
      get { return _oldExternalAssembliesPath; }
      set { _oldExternalAssembliesPath = value; }
    }
    /// <summary>
    /// Не обновлять ссылки как при старом стиле
    /// </summary>
    private bool _isOnlyUpdateOldVersion;
    public bool OnlyUpdateOldVersion
    {
      get { return _isOnlyUpdateOldVersion; }
      set { _isOnlyUpdateOldVersion = value; }
    }
    /// <summary>
    /// Статус инструкции - установка, удаление, обновление и т.д.
    /// </summary>
    ProductInstructionStatusEnum _status;
    public ProductInstructionStatusEnum Status
    {
      get { return _status; }
      set { _status = value; }
    }

    #endregion
    /// <summary>
    /// A null or empty name is silently ignored. Adding an existing name replaces its value instead
    /// of throwing, as Dictionary.Add would.
    /// </summary>
    public void AddCustomParam(string name, string value)
    {
      if (string.IsNullOrEmpty(name))
        return;
      if (customParams.ContainsKey(name))
        customParams[name] = value;
      else
        customParams.Add(name, value);
    }

    /// <summary>
    /// Returns null both for a missing name and for a null or empty name, so callers cannot tell a
    /// missing key from one stored with a null value.
    /// </summary>
    public string GetCustomParam(string name)
    {
      if (string.IsNullOrEmpty(name))
        return null;
      if (!customParams.ContainsKey(name))
        return null;
      return customParams[name];
    }

    public virtual void DoCustomOperations()
    {
    }

    public Image Base64ToImage(string base64String)
    {
      // Throws FormatException if the input is not valid Base64.
      var imageBytes = Convert.FromBase64String(base64String);
      // The stream is left open, since the image reads from it for as long as it is used.
      var ms = new MemoryStream(imageBytes, 0, imageBytes.Length);
      ms.Write(imageBytes, 0, imageBytes.Length);
      return Image.FromStream(ms, true);
    }

    public abstract ProductDescription ProductDescription { get; }
    
    /// <summary>
    /// Путь\папка продукта удаляемая в AppData при удалении
    /// </summary>
    public abstract string ProductAppDataPath { get; }
    
    public abstract List<ProductRequirement> GetRequirements();

    public abstract RunAfterProcessDesc GetRunAfterProcess();

    protected ProductInstallInstructionBase()
    { }

    /// <summary>Инициализация действий при установке, обновлении, удалении продукта.</summary>
    protected virtual void InitActions()
    {
      // Only the action list is cleared. Shortcuts are appended for every status except Uninstall.
      actions.Clear();
      if (Status == ProductInstructionStatusEnum.Install)
      {
        actions.AddRange(InstallActions());
        shortcuts.AddRange(GetShortcuts());
      }
      else if (Status == ProductInstructionStatusEnum.Reinstall)
      {
        actions.AddRange(ReinstallActions());
        shortcuts.AddRange(GetShortcuts());
        // A reinstall always removes the old Program Files folder during uninstall
        // post-processing, whatever the caller set.
        UninstallIsDeleteFromProgramFiles = true;
      }
      else if (Status == ProductInstructionStatusEnum.Uninstall)
      {
        actions.AddRange(UninstallActions());
      }
      else if (Status == ProductInstructionStatusEnum.Update)
      {
        if (Status == ProductInstructionStatusEnum.Update)
        {
          // Old-style installs drop "\Name" from InstallDir and keep the rest as the base path.
          // For example, "C:\Apps\App" with Name "App" gives "C:\Apps\". Replace removes every
          // occurrence of "\Name", not just the last one.
          if (UpdatedProduct.OldInstallStyle)
            InstructionProcessor.InstallPath = UpdatedProduct.InstallDir.Replace(string.Format("\\{0}", UpdatedProduct.Name), string.Empty).TrimEnd('\\') + "\\";
          else
          {
            // If a silent-install path was given, InstallPath is left as it is and the update goes
            // to that location.
            if (string.IsNullOrEmpty(SilentInstallerService.InputInstallPath))
            {
              var installDir = UpdatedProduct.InstallDir.TrimEnd('\\').Split('\\');
              // Example: "C:\Program Files\ru\App\1.0\" splits into five parts, and keeping the
              // first two gives "C:\Program Files\". Leading separators ("\\srv\share") are kept.
              InstructionProcessor.InstallPath = string.Join("\\", installDir, 0, installDir.Length - 3) + "\\";
            }
          }
        }
        // The path must be set before UpdateActions runs, since those actions and
        // InstallProductPath read InstructionProcessor.InstallPath.
        actions.AddRange(UpdateActions());
        shortcuts.AddRange(GetShortcuts());
      }
    }

    /// <summary>Выполняет действия при установке, обновлении, удалении продукта.</summary>
    public virtual void DoActions()
    {
      InstructionProcessor.ReportProgress(Resources.Resource.MsgInitialize, 0, true);
      
      // InitActions is called here, so each DoActions call rebuilds the action list from the
      // current Status.
      InitActions();
      actionNumber = 0;
      while (actionNumber < actions.Count)
      {
        actions[actionNumber].Processor = InstructionProcessor;
        actions[actionNumber].Product = this;
        // This chains progress ranges between actions. With StartPercent values 0, 40 and 70, the
        // end values become 40, 70 and 100.
        actions[actionNumber].EndPercent = actionNumber < actions.Count - 1
                                             ? actions[actionNumber + 1].StartPercent
                                             : 100;
        try
        {
          Logger.Write(string.Format("Do action : {0}", actions[actionNumber].Name));
          bool result = actions[actionNumber].Do();
          Logger.Write(string.Format("Did Action : {0} with result {1}", actions[actionNumber].Name, result));
          // A false result stops the run without calling InstallProcessDone. The message depends
          // on whether the processor reports a user cancel.
          if (result == false)
          {
            if (InstructionProcessor.IsAbortedByUser)
              InstructionProcessor.InstallProcessError(Resources.Resource.ErrorUserCancelInstallation, string.Empty);
            else
              InstructionProcessor.InstallProcessError(Resources.Resource.ErrorOnActions + actions[actionNumber].Name + ".", string.Empty);
            return;
          }
        }
        catch (Exception ex)
        {
          // An exception from an action is logged and reported with its message, and the remaining
          // actions are skipped, just as when an action returns false.
          Logger.Write(string.Empty, ex);
          InstructionProcessor.InstallProcessError(Resources.Resource.ErrorCustom, ex.Message);
          return;
        }
        actionNumber++;
      }

      // Post-install work runs only for install, reinstall and update. Uninstall runs the
      // directory cleanup instead.
      if (Status != ProductInstructionStatusEnum.Uninstall)
      {
        InstructionProcessor.ReportProgress(Resources.Resource.MsgLastAction, 100, true);
        try
        {
          var thread = new Thread(PostActions);
          thread.Start();
          var counter = 0;
          // The loop polls once a second while the thread reports Running. After 61 polls, about a
          // minute, it aborts the thread and reports the long-running message, and the install is
          // still reported as succeeded.
          while (thread.ThreadState == ThreadState.Running)
          {
            Thread.Sleep(1000);
            counter++;
            if (counter > 60)
            {
              thread.Abort();
              InstructionProcessor.ReportProgress(Resources.Resource.MsgPostActionLongTime, 100, true);
              break;
            }
          }
        }
        catch (Exception ex)
        {
          Logger.Write(string.Empty, ex);
          InstructionProcessor.ReportProgress(Resources.Resource.MsgErrorPostAction + ex.Message, 100, true);
        }
        // Clears the status message after post-actions, whether they finished, timed out or threw.
        InstructionProcessor.ReportProgress("", 100, true);
      }
      else
      {
        UninstallPostActions();
      }

      InstructionProcessor.ReportProgress(Resources.Resource.MsgSucceeded, 100, true);
      Thread.Sleep(1000);
      // Success is signalled only after the one-second pause that keeps the success message
      // visible.
      InstructionProcessor.InstallProcessDone(true);
    }

    /// <summary>Откат действий при установке, обновлении, удалении продукта.</summary>
    public virtual void RollbackActions()
    {
      // Actions are undone in reverse order, from actionNumber down to the first. Each Undo error
      // is logged and does not stop the remaining undos.
      for (int i = actionNumber; i >= 0; i--)
      {
        try
        {
          Logger.Write(string.Format("Undo action : {0}", actions[i].Name));

          actions[i].Undo();
        }
        catch (Exception ex)
        {
          Logger.Write("Undo error: " + ex, ex); 
        }
      }
      InstructionProcessor.ReportProgress(Resources.Resource.MsgRollback, 0, true);
      Thread.Sleep(1000);
      // Rollback always ends by reporting the process as not successful.
      InstructionProcessor.InstallProcessDone(false);
    }
      
    /// <summary>
    /// Сравниват инструкции по TypeID
    /// </summary>
    public int CompareTo(object obj)
    {
      // Any object that is not an instruction sorts after this one. Instructions are ordered by
      // the string order of their TypeID.
      var instruction = obj as IProductInstallInstruction;
      if (instruction == null)
        return -1;
      return ProductDescription.TypeID.CompareTo(instruction.ProductDescription.TypeID);
    }

    protected abstract List<InstallerAction> InstallActions();
    protected abstract List<InstallerAction> UninstallActions();
    protected abstract List<InstallerAction> UpdateActions();
    protected abstract List<InstallerAction> ReinstallActions();
    protected abstract List<ProductShortcut> GetShortcuts();
    /// <summary>
    /// Действие после завершения инсталляции
    /// </summary>
    public virtual void PostActions() { }
    /// <summary>
    /// Действия после завершения удаления
    /// </summary>
    public void UninstallPostActions()
    {
      Logger.Write("Delete from ProgramFiles bool: " + UninstallIsDeleteFromProgramFiles.ToString(CultureInfo.InvariantCulture));
      if (UninstallIsDeleteFromProgramFiles)
      {
        try
        {
          // The folder to delete is built from ChosenPath, not InstallPath, in the layout
          // Path\Locale\Name\Version. The delete is recursive.
          Directory.Delete(string.Format("{0}\\{1}\\{2}\\{3}", InstructionProcessor.ChosenPath, ProductDescription.Locale,
                                         ProductDescription.Name, ProductDescription.Version), true);
          Logger.Write("Done.");
        }
        catch (Exception ex)
        {
          // Delete failures are only logged, so uninstall still reports success.
          Logger.Write("Delete from ProgramFiles error:" + ex, ex);
        }
      }
      Logger.Write("Delete from AppData bool: " + UninstallIsDeleteFromAppData.ToString(CultureInfo.InvariantCulture));
      if (UninstallIsDeleteFromAppData)
      {
        try
        {
          Logger.Write("Delete from AppData Dir: " + ProductAppDataPath);
          var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
          // An empty ProductAppDataPath skips the delete, so the whole AppData folder is never
          // passed to Directory.Delete.
          if (!string.IsNullOrEmpty(ProductAppDataPath))
          {
            Directory.Delete(Path.Combine(appData, ProductAppDataPath), true);
            Logger.Write("Done");
          }
        }
        catch (Exception ex)
        {
          Logger.Write("Delete from AppData error:" + ex, ex);
        }
      }
    }
  }
}
