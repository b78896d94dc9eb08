// STAND-IN: FlaUI.Core + FlaUI.UIA3 (otomasi UI Windows lewat COM UIAutomation; paketnya tidak tersedia di sini).
// Hanya anggota yang dipanggil BoardViewerLauncher. UIAutomation tidak ada di luar Windows: membuat
// UIA3Automation gagal seperti pustaka aslinya gagal di sana, sehingga jalur try/catch pemanggil yang berjalan.
using System.Drawing;

namespace FlaUI.Core.Definitions
{
	public enum ControlType
	{
		Button,
		ComboBox,
		Edit,
		ListItem,
		MenuItem,
		StatusBar,
		Text,
	}
}

namespace FlaUI.Core.Conditions
{
	public sealed class ConditionFactory
	{
		public ConditionBase ByControlType(FlaUI.Core.Definitions.ControlType controlType) => new(controlType);
	}

	public sealed class ConditionBase
	{
		internal ConditionBase(FlaUI.Core.Definitions.ControlType controlType) => ControlType = controlType;
		internal FlaUI.Core.Definitions.ControlType ControlType { get; }
	}
}

namespace FlaUI.Core.AutomationElements
{
	public class AutomationElement
	{
		static Exception TidakAda() => new PlatformNotSupportedException("UI Automation (UIA3) hanya ada di Windows.");

		public FlaUI.Core.Conditions.ConditionFactory ConditionFactory => throw TidakAda();
		public string Name => throw TidakAda();
		public string AutomationId => throw TidakAda();
		public string HelpText => throw TidakAda();
		public Rectangle BoundingRectangle => throw TidakAda();
		public AutomationElement[] FindAllDescendants(FlaUI.Core.Conditions.ConditionBase condition) => throw TidakAda();
		public TextBox AsTextBox() => throw TidakAda();
		public ComboBox AsComboBox() => throw TidakAda();
	}

	public sealed class TextBox : AutomationElement
	{
		public string Text => throw new PlatformNotSupportedException("UI Automation (UIA3) hanya ada di Windows.");
	}

	public sealed class ComboBox : AutomationElement
	{
		public ComboBoxItem[] Items => throw new PlatformNotSupportedException("UI Automation (UIA3) hanya ada di Windows.");
		public void Expand() => throw new PlatformNotSupportedException("UI Automation (UIA3) hanya ada di Windows.");
		public void Collapse() => throw new PlatformNotSupportedException("UI Automation (UIA3) hanya ada di Windows.");
	}

	public sealed class ComboBoxItem : AutomationElement
	{
		public string Text => throw new PlatformNotSupportedException("UI Automation (UIA3) hanya ada di Windows.");
		public void Select() => throw new PlatformNotSupportedException("UI Automation (UIA3) hanya ada di Windows.");
	}
}

namespace FlaUI.UIA3
{
	/// <summary>Sesi UIAutomation (COM, Windows). Di luar Windows pembuatannya gagal.</summary>
	public sealed class UIA3Automation : IDisposable
	{
		public UIA3Automation() =>
			throw new PlatformNotSupportedException("UI Automation (UIA3) hanya ada di Windows.");

		public FlaUI.Core.AutomationElements.AutomationElement FromHandle(IntPtr hwnd) =>
			throw new PlatformNotSupportedException("UI Automation (UIA3) hanya ada di Windows.");

		public void Dispose()
		{
		}
	}
}
