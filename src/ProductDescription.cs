using System;
using System.Drawing;

namespace InstInterface
{
  /// <summary>
  /// Marked serializable, so every property type here, including the Icon image, must stay
  /// serializable too.
  /// </summary>
  [Serializable]
  public class ProductDescription
  {
    public ProductDescription()
    {
    }

    /// <summary>
    /// Компания издатель продукта
    /// </summary>
    public string Manufacturer { get; set; }
    /// <summary>
    /// Имя инсталлируемого продукта
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// ID инсталляции. Он же продукт кодс.
    /// </summary>
    public string TypeID { get; set; }

    /// <summary>
    /// Иконка продукта
    /// </summary>
    public Image Icon { get; set; }
    /// <summary>
    /// Версия продукта
    /// </summary>
    public string Version { get; set; }
    /// <summary>
    /// Дата создания инсталляции
    /// </summary>
    public DateTime BuildDate { get; set; }

    /// <summary>
    /// Id билда (Дата билда YYYYMMDDH24mm)
    /// </summary>
    public string BuildId { get; set; }

    /// <summary>
    /// Тип продукта: Separated - отдельно, Module требует Core
    /// </summary>
    public ProductTypeEnum ProductType { get; set; }
    /// <summary>
    /// Тип инсталляции: True - Online, False - Offline
    /// </summary>
    public bool IsOnline { get; set; }
    /// <summary>
    /// Locale is one segment of the install folder (InstallPath\Locale\Name\Version) and may be
    /// null.
    /// </summary>
    public string Locale { get; set; }
    /// <summary>
    /// Файл помощи инсталляции
    /// </summary>
    public string HelpLink { get; set; }
    /// <summary>
    /// Ссылка на информацию о продукте
    /// </summary>
    public string URLInfoAbout { get; set; }
    /// <summary>
    /// Ссылка на обновление для продукта
    /// </summary>
    public string URLUpdateInfo { get; set; }

    /// <summary>
    /// Папка дял установки в машине пользователя (/Locale/Name/Ver)
    /// </summary>
    public string InstallDir { get; set; }

    /// <summary>
    /// Ветка реестра для сохранения информации об установке
    /// </summary>
    public string RegistryPath { get; set; }

    /// <summary>
    /// Стиль установки - старый для коробок, или стиль ванклика.
    /// </summary>
    public bool OldInstallStyle { get; set; }

    /// <summary>
    /// Размер установленных файлов.
    /// </summary>
    public long ProductSize { get; set; }

    /// <summary>
    /// Имя иконки для папки Uninstall.
    /// </summary>
    public string UninstallIconName { get; set; }
    
    public override string ToString()
    {
      // A null Locale is shown as the LocalesName resource text, so the description never shows an
      // empty locale.
      return string.Format(Resources.Resource.ToStringDescription, Name, (Locale ?? Resources.Resource.LocalesName), Version);
    }
  }
}
