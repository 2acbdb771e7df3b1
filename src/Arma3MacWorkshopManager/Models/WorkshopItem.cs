/*
 * Models one workshop mod row for binding: id, title, description and a Selected flag that raises
 * PropertyChanged only when its value really changes. SelectTriggerCommand negates Selected, so a
 * control bound to it toggles the row on each invocation.
 */
using System.Windows.Input;

namespace Arma3MacWorkshopManager.Models;

public class WorkshopItem : INotifyPropertyChanged
{
	bool _selected;

	public WorkshopItem()
	{
		SelectTriggerCommand = new Command(() => Selected = !Selected);
	}

	public event PropertyChangedEventHandler? PropertyChanged;

	public string Id { get; set; } = string.Empty;
	public string Title { get; set; } = string.Empty;
	public string Description { get; set; } = string.Empty;

	public bool Selected
	{
		get => _selected;
		set
		{
			if (_selected == value) return;
			_selected = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
		}
	}

	/// <summary>
	/// Flips Selected.
	/// </summary>
	public ICommand SelectTriggerCommand { get; }
}
