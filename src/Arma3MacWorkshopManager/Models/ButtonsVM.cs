/*
 * Holds two busy flags, refreshing and saving, for UI binding; each setter raises PropertyChanged
 * on every assignment, even when the value is unchanged.
 */
namespace Arma3MacWorkshopManager.Models;

public class ButtonsVM : INotifyPropertyChanged
{
	bool _isRefreshing;
	bool _isSaving;

	public event PropertyChangedEventHandler? PropertyChanged;

	public bool IsRefreshing
	{
		get => _isRefreshing;
		set
		{
			_isRefreshing = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRefreshing)));
		}
	}

	public bool IsSaving
	{
		get => _isSaving;
		set
		{
			_isSaving = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSaving)));
		}
	}
}
