/*
 * Drives a multi-page wizard. WizardViewModel takes an ordered array of WizardPage objects, hides
 * their controls, subscribes to their events and opens the first page. Moving forward validates
 * and commits each page passed over, and moving back only re-prepares the target. Finish commits
 * the remaining pages, then makes a final commit pass over every enabled page. Button states come
 * from each page's cached validation result, which a page refreshes through InvalidateValidation;
 * its queued check raises ValidationRefreshed back into the view model.
 */
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

public class WizardViewModel : NotifyPropertyChangedImpl
{
	internal readonly AppHost Service;
	internal readonly int Width;
	internal readonly int Height;
	private readonly ImageSource _LargeImage;
	private readonly string _Title;
	private string _ErrorMessage;
	private bool _PrevEnabled;
	private bool _NextEnabled;
	private bool _FinishEnabled;
	private readonly WizardPage[] _Pages;

	public ImageSource LargeImage { get => _LargeImage; }
	public bool ShowBanner { get => _ShowBanner; set { _ShowBanner = value; OnPropertyChanged("ShowBanner"); } }

	public string Title { get => _Title; }
	public string ErrorMessage { get => _ErrorMessage; set { _ErrorMessage = value; OnPropertyChanged("ErrorMessage"); } }

	/// <summary>
	/// Null while no page is selected (index -1) or the index is out of range.
	/// </summary>
	public WizardPage SelectedPage
	{
		get
		{
			if (_SelectedPageIndex < 0 || _SelectedPageIndex >= Pages.Length)
				return null;
			return Pages[_SelectedPageIndex];
		}
	}

	public int SelectedPageIndex
	{
		get
		{
			return _SelectedPageIndex;
		}
		set
		{
			_SelectedPageIndex = value;
			OnPropertyChanged("SelectedPageIndex");
			OnPropertyChanged("SelectedPage");
			UpdateButtonStates();
		}
	}

	public bool PrevEnabled
	{
		get => _PrevEnabled;
		set { _PrevEnabled = value; OnPropertyChanged("PrevEnabled"); }
	}

	public bool NextEnabled
	{
		get => _NextEnabled;
		set { _NextEnabled = value; OnPropertyChanged("NextEnabled"); OnPropertyChanged("FinishIsDefault"); }
	}

	/// <summary>
	/// True only when Finish is available but Next is not, which happens only on the last enabled
	/// page with no errors.
	/// </summary>
	public bool FinishIsDefault => FinishEnabled && !NextEnabled;

	public bool FinishEnabled
	{
		get => _FinishEnabled;
		set { _FinishEnabled = value; OnPropertyChanged("FinishEnabled"); OnPropertyChanged("FinishIsDefault"); }
	}

	public bool CancelEnabled => true;

	/// <summary>
	/// Returns start itself when no later page is enabled, and callers compare the result with
	/// start to detect the last page. Example: with enabled flags [on, off, on], start 0 gives 2
	/// and start 2 gives 2.
	/// </summary>
	private int _FindNextEnabledPage(int start)
	{
		for (int i = start +1; i < Pages.Length; i++)
			if (Pages[i].PageEnabled)
				return i;
		return start;
	}

	/// <summary>
	/// Likewise returns start when no earlier page is enabled.
	/// </summary>
	private int _FindPrevEnabledPage(int start)
	{
		for (int i = start - 1; i >= 0; i--)
			if (Pages[i].PageEnabled)
				return i;
		return start;
	}

	public event EventHandler Finished, Changed;
	public WizardPage[] Pages => _Pages;

	bool _ShowBanner = true;

	int _SelectedPageIndex = -1;

	/// <summary>
	/// Pages are numbered by position, prepared in Document mode, hidden and wired to the view
	/// model before page 0 is opened. host.Title, when set, is loaded as the URI of the banner
	/// image.
	/// </summary>
	public WizardViewModel(string title, WizardPage[] pages, AppHost host, int width, int height)
	{
		_Title = title;
		pages = pages.WhereNotNullArray();
		_Pages = pages;

		this.Service = host;
		this.Width = width;
		this.Height = height;

		if (host.Title != null)
			_LargeImage = new System.Windows.Media.Imaging.BitmapImage(new Uri(host.Title));

		for (int i = 0; i < pages.Length; i++)
		{
			pages[i].index = i;

			var p = pages[i];
			p.PreparePage(PagePreparationMode.Document);
			p.ValidationRefreshed += _InputsChecked;
			p.PageEnabledChanged += _PageEnabledChanged;
			p.PageCompleted += _RequestShowNextPageOrScheduleFinish;
			p.ContentChanged += RaiseChanged;
			p.Control.Visibility = Visibility.Collapsed;
		}
		// With no page selected yet, NavigateTo prepares page 0 in Selection mode and shows it,
		// whether or not it is enabled.
		NavigateTo(0);
	}

	public void RaiseChanged()
	{
		Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Refreshes from pages other than the selected one are ignored.
	/// </summary>
	private void _InputsChecked(WizardPage page)
	{
		if (this._SelectedPageIndex == -1 || page != _Pages[_SelectedPageIndex])
			return;
		UpdateButtonStates();
	}

	internal void NavigateRelative(bool forward)
	{
		NavigateTo(forward ? _FindNextEnabledPage(SelectedPageIndex) : _FindPrevEnabledPage(SelectedPageIndex));
	}

	/// <summary>
	/// Indexes outside the page array are ignored. The first navigation only raises Entering.
	/// Moving back, or staying on the same page, raises Preparing, and a failure there is reported
	/// without stopping the move. Moving forward goes through _CommitPages, which may change the
	/// target or cancel the move.
	/// </summary>
	public void NavigateTo(int index)
	{
		if (index < 0 || index >= _Pages.Length)
			return;

		if (this._SelectedPageIndex == -1)
		{
			_Pages[index].PreparePage(PagePreparationMode.Selection);
		}
		else if (index <= this._SelectedPageIndex)
		{
			try
			{
				_Pages[index].PreparePage(PagePreparationMode.Project);
			}
			catch (Exception ex)
			{
				Service.ReportError(ex);
			}
		}
		else
		{
			if (!_CommitPages(ref index))
				return;
		}
		_SetCurrentPage(index);
		if (SelectedPage != null)
			SelectedPage.Activate();
	}

	/// <summary>
	/// Walks from the current page to the target, both included. Each enabled page before the
	/// target is Selection-prepared (except the current page, which was prepared on entry), must be
	/// valid, and is committed with Ascending; the target itself is only prepared. A disabled
	/// target that is not the last page moves the target on by one, which extends the loop. An
	/// invalid page or an exception makes that page current and returns false. Example: from 0 to 2
	/// with all pages enabled and valid, pages 0 and 1 are committed and page 2 is prepared.
	/// </summary>
	private bool _CommitPages(ref int index)
	{
		for (int i = this._SelectedPageIndex; i <= index; i++)
		{
			if (i == index && index < Pages.Length - 1 && !_Pages[index].PageEnabled)
				index = index + 1;
			else if (i < Pages.Length && Pages[i].PageEnabled)
			{
				try
				{
					// If we entered the loop in 'for' statement across more than one page, we haven't prepared
					// even the first page. Let's do that here
					if (i != this._SelectedPageIndex)
						Pages[i].PreparePage(PagePreparationMode.Selection);
					if (i != index)
					{
						if (!Pages[i].IsValid)
						{
							_SetCurrentPage(i);
							return false;
						}

						Pages[i].CommitPage(SortDirection.Ascending);
					}
				}
				catch (Exception ex)
				{
					_SetCurrentPage(i);
					Service.ReportError(ex);
					return false;
				}
			}
		}
		return true;
	}

	/// <summary>
	/// Visibility and IsActive are swapped only when the index changes, but button states are
	/// recomputed either way, so a call with the same index still refreshes them.
	/// </summary>
	private void _SetCurrentPage(int index)
	{
		if (SelectedPageIndex != index)
		{
			var oldPage = SelectedPage;
			SelectedPageIndex = index;
			if (oldPage != null)
			{
				oldPage.Control.Visibility = Visibility.Collapsed;
				oldPage.IsActive = false;
			}
			if (SelectedPage != null)
			{
				SelectedPage.Control.Visibility = Visibility.Visible;
				SelectedPage.IsActive = true;
			}
		}
		UpdateButtonStates();
	}

	/// <summary>
	/// Runs when a page raises PageCompleted. Nothing happens unless the current page is valid;
	/// then it moves to the next enabled page, or finishes the wizard when there is none.
	/// </summary>
	private void _RequestShowNextPageOrScheduleFinish()
	{
		if (this._SelectedPageIndex == -1)
			return;
		if (_Pages[this._SelectedPageIndex].IsValid == false)
			return;
		int gotoIndex = _FindNextEnabledPage(this._SelectedPageIndex);
		if (gotoIndex == this._SelectedPageIndex)
		{
			Finish();
			return;
		}
		NavigateTo(gotoIndex);
	}

	public bool Finish()
	{
		try
		{
			// Passing Pages.Length as the target makes _CommitPages validate and commit every page
			// from the current one to the end, because neither the target adjustment nor the
			// commit branch applies at that index.
			int lastPage = Pages.Length;
			if (!_CommitPages(ref lastPage))
				return false;

			// Only after that pass does Descending raise Committing on each enabled page, in
			// order. The first failure shows that page, is reported and returns false.
			for (int i = 0; i < Pages.Length; i++)
			{
				try
				{
					if (!Pages[i].PageEnabled)
						continue;

					Pages[i].CommitPage(SortDirection.Descending);
				}
				catch (Exception ex)
				{
					_SetCurrentPage(i);
					Service.ReportError(ex);
					return false;
				}
			}

			Finished?.Invoke(this, EventArgs.Empty);
			return true;
		}
		catch (Exception ex)
		{
			// Exceptions that reach this handler, such as from Finished subscribers, are reported
			// unless they are OperationCanceledException; either way the result is false.
			if (!(ex is OperationCanceledException))
				Service.ReportError(ex);
			return false;
		}
	}

	private int _SelectedPageNotNull => SelectedPageIndex;

	/// <summary>
	/// Next needs a later enabled page and no error on the current page. Finish also needs every
	/// later enabled page to be valid and the current page not busy; canRunWholeWizard is true
	/// exactly when Finish must stay disabled.
	/// </summary>
	private void UpdateButtonStates()
	{
		bool first = (_FindPrevEnabledPage(SelectedPageIndex) == SelectedPageIndex);
		bool last = _FindNextEnabledPage(SelectedPageIndex) == SelectedPageIndex;

		ErrorMessage = SelectedPage?.ValidationError;

		bool hasErrors = this.ErrorMessage != null;
		bool hasUncheckedPages = false;
		if (!hasErrors)
		{
			// _SelectedPageNotNull is just SelectedPageIndex, so with no selection the scan starts
			// at page 0.
			for (int i = _SelectedPageNotNull + 1; i < Pages.Length; i++)
			{
				if (Pages[i].PageEnabled && !Pages[i].IsValid)
				{
					hasUncheckedPages = true;
					break;
				}
			}
		}

		bool canRunWholeWizard = hasErrors || hasUncheckedPages;

		if (this.SelectedPage != null && this.SelectedPage.IsBusy())
			canRunWholeWizard = true;

		PrevEnabled = !first;
		NextEnabled = FinishEnabled = false;
		NextEnabled = !last && !hasErrors;
		FinishEnabled = !hasErrors && !canRunWholeWizard;
	}

	/// <summary>
	/// Throws OperationCanceledException unless the window closes with DialogResult true;
	/// ShowWizardDialog returns the result of ShowWindow instead.
	/// </summary>
	public void ShowWizard()
	{
		var wnd = new WizardWindow(this);
		Service.ShowWindow(wnd);
		if (!wnd.DialogResult.GetValueOrDefault())
			throw new OperationCanceledException();
	}

	public bool? ShowWizardDialog()
	{
		var wnd = new WizardWindow(this);
		return Service.ShowWindow(wnd);
	}

	private void _PageEnabledChanged(WizardPage page)
	{
		UpdateButtonStates();
	}
}

/// <summary>
/// Base class for a wizard page: it holds the page control and title, raises events for entering,
/// re-preparing and the final commit, and caches its validation error until that is invalidated.
/// </summary>
public class WizardPage : INotifyPropertyChanged
{
	private readonly UIElement _Control;
	private readonly string _Title;
	private string _ErrorMessage;
	private bool _ErrorMessageIsValid;
	/// <summary>
	/// Position in the wizard, assigned by WizardViewModel.
	/// </summary>
	internal int index;
	private bool _IsActive;

	public UIElement Control => _Control;
	public string Title => _Title;

	protected virtual UIElement CreateControl()
	{
		return null;
	}

	private bool _PageEnabled = true;

	protected WizardPage(UIElement control, string title)
	{
		_Control = control;
		_Title = title;
	}

	/// <summary>
	/// CreateControl is virtual and called from this base constructor, so an override runs before
	/// the derived constructor body and can't rely on fields that body sets. The base version
	/// returns null, and WizardViewModel sets Visibility on each page's Control, so pages used
	/// there need a non-null control.
	/// </summary>
	protected WizardPage(string title)
	{
		_Control = CreateControl();
		_Title = title;
	}

	/// <summary>
	/// Example: a disabled, active page titled "Options" gives "Options [disabled] [active]".
	/// </summary>
	public override string ToString()
	{
		string result = Title;
		if (!PageEnabled)
			result += " [disabled]";
		if (IsActive)
			result += " [active]";
		return result;
	}

	/// <summary>
	/// Selection raises Entering and Project raises Preparing; other modes, such as Document at
	/// construction, raise nothing in this base version.
	/// </summary>
	public virtual void PreparePage(PagePreparationMode mode)
	{
		if (mode == PagePreparationMode.Selection)
			Entering?.Invoke(this);
		else if (mode == PagePreparationMode.Project)
			Preparing?.Invoke(this);
	}
	/// <summary>
	/// Only Descending, used by the final pass in Finish, raises Committing; Ascending commits
	/// during forward navigation raise nothing here.
	/// </summary>
	public virtual void CommitPage(SortDirection reason)
	{
		if (Committing != null && reason == SortDirection.Descending)
			Committing(this);
	}

	protected virtual void OnPropertyChanged(string name)
	{
		PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
	}

	public event Action<WizardPage> PageEnabledChanged;
	public event Action PageCompleted;

	public bool PageEnabled
	{
		get => _PageEnabled;
		set
		{
			// Setting the same value raises neither event.
			if (_PageEnabled == value)
				return;
			_PageEnabled = value;
			PageEnabledChanged?.Invoke(this);
			OnPropertyChanged("PageEnabled");
		}
	}

	protected void RaisePageCompleted()
	{
		PageCompleted?.Invoke();
	}

	public bool IsActive { get => _IsActive; set { _IsActive = value; OnPropertyChanged("IsActive"); } }

	/// <summary>
	/// The error text is computed on first read and cached until InvalidateValidation or DoChecks
	/// clears the flag. An exception from CheckInputsAndReturnErrorIfAny becomes the error message,
	/// so a check that throws counts as invalid.
	/// </summary>
	public string ValidationError
	{
		get
		{
			if (!_ErrorMessageIsValid)
			{
				try
				{
					_ErrorMessage = CheckInputsAndReturnErrorIfAny();
				}
				catch (Exception ex)
				{
					_ErrorMessage = ex.Message;
				}
				_ErrorMessageIsValid = true;
			}
			return _ErrorMessage;
		}
	}

	public bool IsValid => ValidationError == null;

	public event PageEventHandler Entering;
	public virtual string CheckInputsAndReturnErrorIfAny() => null;
	public virtual bool IsBusy() => false;

	public event PageEventHandler Preparing;
	public event PageEventHandler Committing;
	public event Action<WizardPage> ValidationRefreshed;
	public event Action ContentChanged;
	public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

	/// <summary>
	/// Clears the cache now and queues DoChecks on the control's dispatcher, so ValidationRefreshed
	/// fires after the current work. Listeners then read ValidationError again, which recomputes
	/// it.
	/// </summary>
	protected void InvalidateValidation()
	{
		_ErrorMessageIsValid = false;
		Control.Dispatcher.BeginInvoke(new Action(DoChecks));
	}

	protected void RaiseContentChanged()
	{
		ContentChanged?.Invoke();
	}

	public event Action Activated;

	public virtual void Activate()
	{
		Activated?.Invoke();
	}

	/// <summary>
	/// Clearing again means a value cached after InvalidateValidation queued this call is
	/// recomputed by listeners. Exceptions from handlers are swallowed.
	/// </summary>
	private void DoChecks()
	{
		_ErrorMessageIsValid = false;
		try
		{
			ValidationRefreshed?.Invoke(this);
		}
		catch
		{
		}
	}

	public delegate void PageEventHandler(WizardPage page);
}
