/*
 * Target of a shortcut; GetShortcuts sets one per shortcut entry.
 */
namespace InstInterface
{
	public enum ShortcutDestinationEnum
	{
		Desctop,
		ProgramsMenu
	}
}
