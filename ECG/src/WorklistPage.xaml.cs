/*
 * Shows scheduled ECG orders from the local WorklistTable in a paged grid. It applies a light or
 * dark theme and lets the user edit a patient, start an exam, delete orders or refresh the list,
 * with the choice depending on Settings.Default.fileServer (PACS, GDT or EMR/HIS). A PACS refresh
 * starts on a worker task and hops back to the dispatcher. There it empties WorklistTable and runs
 * the native PACS.dll query, whose static callback writes each order of the configured modality
 * into the database. It then reloads the grid with the last search condition. Every reload counts
 * the table rows, then refills one shared collection page by page on the UI thread. The search box
 * keeps its state in Tag: 0 means placeholder text, 1 means the user's own text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CommonLibs;
using Database;
using ECG;
using ECG.FileFormat;
using ECG.Patient;
using ECG.Properties;
using ECG.Print;
using GDT;

namespace ECG
{
	public partial class WorklistPage : Page, IPrintMenu
	{
		/// <summary>
		/// Tells AddResource how to turn its string into a resource: a Color, a brush, or an image
		/// pack URI in the White or Black resource folder.
		/// </summary>
		private enum ResourceEnum
		{
			Color,
			ColorBrush,
			PngImageWhite,
			PngImageBlack
		}

		public delegate void ExamRequestHandler(PatientInfo info, WorklistItem order);

		/// <summary>
		/// Signature of the callback handed to the native QueryPACSWorklist;
		/// PACSWorklistCallbackFunc matches it and receives each item by reference.
		/// </summary>
		public delegate void WorklistCallback(ref tPACSWorklist item);

		/// <summary>
		/// Width the side panel column is given once its animation completes; set by the toggle
		/// handlers before each animation starts.
		/// </summary>
		private double _sidePanelWidthTarget;

		/// <summary>
		/// Number of rows requested per ReadWorklistRecord call when the grid is filled.
		/// </summary>
		private const int _worklistGridPageSize = 76;

		/// <summary>
		/// Unfiltered WorklistTable row count from the last UpdateWorklist; it bounds the paging
		/// loop and sizes the row header.
		/// </summary>
		private int _worklistCount;

		/// <summary>
		/// The grid stays bound to this one collection, which each reload clears and refills rather
		/// than replacing.
		/// </summary>
		private WorklistCollection _worklistCollection = new WorklistCollection();

		/// <summary>
		/// Kept so that a PACS refresh can reload the grid with the search filter that was active
		/// before it.
		/// </summary>
		private string _lastQueryCondition;

		/// <summary>
		/// Static reference to the delegate passed to native code, so the garbage collector cannot
		/// reclaim it while unmanaged code may still call it.
		/// </summary>
		private static WorklistCallback _worklistcallback;

		/// <summary>
		/// QueryWorklist treats a nonzero return as failure and shows a network error for codes 1
		/// and 2.
		/// </summary>
		[DllImport("PACS.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int QueryPACSWorklist(string rcsid, ref tPACSServerInfo serverInfo, ref tPACSSearchInfo searches, WorklistCallback callback);

		/// <summary>
		/// Raised by examButton_Click once for each selected order, after the matching patient
		/// record has been created or updated.
		/// </summary>
		public event ExamRequestHandler ExamRequired;

		public event IPrintMenu.Enabler SetEnable;

		/// <summary>
		/// ClearSearchBox must run here so that searchBox.Tag holds an int before handlers that
		/// cast it without a null check can run.
		/// </summary>
		public WorklistPage()
		{
			InitializeComponent();
			InitializeTheme();
			ClearSearchBox();
		}

		private void InitializeTheme()
		{
			// The theme is chosen once, at construction; a later change of system mode does not
			// restyle an existing page.
			if (Utils.IsDarkMode())
			{
				SetDarkTheme();
			}
			else
			{
				SetWhiteTheme();
			}
		}

		/// <summary>
		/// Both theme methods register the same set of keys with different values, so XAML lookups
		/// resolve in either mode.
		/// </summary>
		private void SetWhiteTheme()
		{
			AddResource(ResourceEnum.ColorBrush, "SidePanelBkBrush", "#d9e1e7");
			AddResource(ResourceEnum.ColorBrush, "TableBkBrush", "#f0f4f6");
			AddResource(ResourceEnum.ColorBrush, "TableTxtBrush", "#758fa9");
			AddResource(ResourceEnum.ColorBrush, "TableHighTxtBrush", "#758fa9");
			AddResource(ResourceEnum.Color, "TableHeaderBkStart", "#f0f4f6");
			AddResource(ResourceEnum.Color, "TableHeaderBkEnd", "#d9e1e7");
			AddResource(ResourceEnum.ColorBrush, "TableHeaderTxtBrush", "#80a8d0");
			AddResource(ResourceEnum.ColorBrush, "ARowBkBrush", "#ffffff");
			AddResource(ResourceEnum.ColorBrush, "BRowBkBrush", "#f5f8fa");
			AddResource(ResourceEnum.ColorBrush, "SplitterTxtBrush", "#758fa9");
			AddResource(ResourceEnum.ColorBrush, "TitleBkBrush", "#758fa9");
			AddResource(ResourceEnum.ColorBrush, "TitleFrBrush", "#d3e0ec");
			AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBorderBrush", "#7e98b2");
			AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBackgroundBrush", "#ffffff");
			AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledForegroundBrush", "#888");
			AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBackgroundBrush", "#eee");
			AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBorderBrush", "#888");
			AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowNormalBrush", "#d9e1e7");
			AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowOverBrush", "#99adc1");
			AddResource(ResourceEnum.ColorBrush, "ComboItemBrush", "#7e98b2");
			AddResource(ResourceEnum.ColorBrush, "DropDownBkBrush", "#ffffff");
			AddResource(ResourceEnum.ColorBrush, "TextF", "#758fa9");
			AddResource(ResourceEnum.ColorBrush, "TextO", "#ffffff");
			AddResource(ResourceEnum.ColorBrush, "TextS", "#ffffff");
			AddResource(ResourceEnum.ColorBrush, "TextD", "#ffffff");
			AddBackgroundImages(ResourceEnum.PngImageWhite);
		}

		private void SetDarkTheme()
		{
			AddResource(ResourceEnum.ColorBrush, "SidePanelBkBrush", "#373c4a");
			AddResource(ResourceEnum.ColorBrush, "TableBkBrush", "#585e6e");
			AddResource(ResourceEnum.ColorBrush, "TableTxtBrush", "#b1b8cc");
			AddResource(ResourceEnum.ColorBrush, "TableHighTxtBrush", "#d6dbe9");
			AddResource(ResourceEnum.Color, "TableHeaderBkStart", "#585e6e");
			AddResource(ResourceEnum.Color, "TableHeaderBkEnd", "#383e4b");
			AddResource(ResourceEnum.ColorBrush, "TableHeaderTxtBrush", "#abbdf2");
			AddResource(ResourceEnum.ColorBrush, "ARowBkBrush", "#585e6e");
			AddResource(ResourceEnum.ColorBrush, "BRowBkBrush", "#494f5e");
			AddResource(ResourceEnum.ColorBrush, "SplitterTxtBrush", "#cbd2e6");
			AddResource(ResourceEnum.ColorBrush, "TitleBkBrush", "#4f5563");
			AddResource(ResourceEnum.ColorBrush, "TitleFrBrush", "#b1b8cc");
			AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBorderBrush", "#70788e");
			AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBackgroundBrush", "#cbd2e6");
			AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledForegroundBrush", "#656a79");
			AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBackgroundBrush", "#373c4a");
			AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBorderBrush", "#1f222c");
			AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowNormalBrush", "#878c9a");
			AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowOverBrush", "#ffffff");
			AddResource(ResourceEnum.ColorBrush, "ComboItemBrush", "#111319");
			AddResource(ResourceEnum.ColorBrush, "DropDownBkBrush", "#cbd2e6");
			AddResource(ResourceEnum.ColorBrush, "TextF", "#b1b8cc");
			AddResource(ResourceEnum.ColorBrush, "TextO", "#ffffff");
			AddResource(ResourceEnum.ColorBrush, "TextS", "#ffffff");
			AddResource(ResourceEnum.ColorBrush, "TextD", "#565b6a");
			AddBackgroundImages(ResourceEnum.PngImageBlack);
		}

		/// <summary>
		/// Each key is added with Resources.Add, so running a theme method twice on the same page
		/// would hit duplicate keys.
		/// </summary>
		private void AddResource(ResourceEnum resource, string name, string content)
		{
			switch (resource)
			{
			case ResourceEnum.Color:
				Resources.Add(name, (Color)ColorConverter.ConvertFromString(content));
				break;
			case ResourceEnum.ColorBrush:
				Resources.Add(name, new BrushConverter().ConvertFrom(content));
				break;
			case ResourceEnum.PngImageWhite:
				// content is a file name appended to a pack URI inside the ECG assembly's
				// Resources/White folder.
				Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/White/" + content));
				break;
			case ResourceEnum.PngImageBlack:
				Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/Black/" + content));
				break;
			}
		}

		/// <summary>
		/// Registers the same image keys for both themes; only the source folder, chosen by
		/// blackOrWhite, differs.
		/// </summary>
		private void AddBackgroundImages(ResourceEnum blackOrWhite)
		{
			AddResource(blackOrWhite, "TopBarBkBrush", "bar-1836-x-64.png");
			AddResource(blackOrWhite, "ItemCheckButton", "item-check-28-x-28.png");
			AddResource(blackOrWhite, "CheckButton", "check-28-x-28.png");
			AddResource(blackOrWhite, "UncheckButton", "uncheck-28-x-28.png");
			AddResource(blackOrWhite, "SidePanelOpen", "close-button-default.png");
			AddResource(blackOrWhite, "SidePanelOverInUncheck", "close-button-over.png");
			AddResource(blackOrWhite, "SidePanelClose", "open-button-default.png");
			AddResource(blackOrWhite, "SidePanelOverInCheck", "open-button-over.png");
			AddResource(blackOrWhite, "ButtonEU", "button-296-x-48-default.png");
			AddResource(blackOrWhite, "ButtonEC", "button-296-x-48-select.png");
			AddResource(blackOrWhite, "ButtonO", "button-296-x-48-over.png");
			AddResource(blackOrWhite, "ButtonD", "button-296-x-48-disable.png");
		}

		/// <summary>
		/// The animation changes sidePanel's Width. The grid column only takes the stored target
		/// width here, after the 0.3 s animation has ended.
		/// </summary>
		private void CloseAnimation_Completed(object sender, EventArgs e)
		{
			sidePanelColumn.Width = new GridLength(_sidePanelWidthTarget);
		}

		/// <summary>
		/// Checking the toggle collapses the panel, animating it from 336 to 0.
		/// </summary>
		private void sidePanelButton_Checked(object sender, RoutedEventArgs e)
		{
			_sidePanelWidthTarget = 0.0;
			sidePanel_Animation(336.0, _sidePanelWidthTarget);
		}

		/// <summary>
		/// Unchecking expands the panel from 0 back to 336, the same width used as the collapse
		/// start.
		/// </summary>
		private void sidePanelButton_Unchecked(object sender, RoutedEventArgs e)
		{
			_sidePanelWidthTarget = 336.0;
			sidePanel_Animation(0.0, 336.0);
		}

		/// <summary>
		/// A new animation and Completed handler are created on each toggle; BeginAnimation on the
		/// same property replaces any animation still running.
		/// </summary>
		private void sidePanel_Animation(double from, double to)
		{
			DoubleAnimation doubleAnimation = new DoubleAnimation();
			doubleAnimation.Duration = new Duration(TimeSpan.FromSeconds(0.3));
			doubleAnimation.From = from;
			doubleAnimation.To = to;
			doubleAnimation.Completed += CloseAnimation_Completed;
			sidePanel.BeginAnimation(FrameworkElement.WidthProperty, doubleAnimation);
		}

		private void worklistPage_Loaded(object sender, RoutedEventArgs e)
		{
			// Tells the print menu host to disable printing while this page is shown.
			this.SetEnable?.Invoke(false);
			// The update button defaults to the DELETE label. PACS, and GDT with gdtWorkType 1,
			// relabel it UPDATE because there it can fetch new orders.
			updateButton.Content = Properties.Resources.DELETE;
			if (Settings.Default.fileServer == (int)FileformatType.PACS_SERVER)
			{
				updateButton.Content = Properties.Resources.UPDATE;
				if(ECGSettings.PACSAutoUpdateWorklist)
                {
					// The search info is read here on the UI thread, since it reads controls,
					// before the refresh is moved to a worker task.
					tPACSSearchInfo searchInfo = GetPACSSearchInfo();
					Task.Run(() => { PACSWorklistUpdate(searchInfo); });
					// Returns early because PACSWorklistUpdate reloads the grid and button states
					// itself once the query ends.
					return;
				}
            }
            else if (Settings.Default.fileServer == (int)FileformatType.GDT_SERVER)
			{
				if (Settings.Default.gdtWorkType == 1)
				{
					updateButton.Content = Properties.Resources.UPDATE;
				}
				// Session updates reload the grid through UpdateGdtWorklist; the handler is
				// removed again in worklistPage_Unloaded.
				ECGModule.GDTSession.Updated += UpdateGdtWorklist;
			}
			else if (Settings.Default.fileServer == (int)FileformatType.EMR_HIS_SERVER)
			{
				ECGModule.OCXSession.Updated += UpdateGdtWorklist;
			}
			UpdateWorklist();
			UpdateWorklistButtonStatus();
		}

		private void worklistPage_Unloaded(object sender, RoutedEventArgs e)
		{
			// Mirrors the subscriptions made in worklistPage_Loaded; PACS mode has none to remove.
			if (Settings.Default.fileServer == (int)FileformatType.GDT_SERVER)
			{
				ECGModule.GDTSession.Updated -= UpdateGdtWorklist;
			}
			else if (Settings.Default.fileServer == (int)FileformatType.EMR_HIS_SERVER)
			{
				ECGModule.OCXSession.Updated -= UpdateGdtWorklist;
			}
		}

		private void patientButton_Click(object sender, RoutedEventArgs e)
		{
			(sender as UniversalButton).IsChecked = false;
			SecureSQLite3Interface instance = SecureSQLite3Interface.GetInstance();
			// UpdateWorklist clears and refills the collection, so the selected index is saved
			// here and restored after the dialog.
			int selectedIndex = worklistDataGrid.SelectedIndex;
			// Only the first selected item is handled, because both paths end in break; the button
			// is enabled only for a single selection.
			foreach (WorklistItem item in worklistDataGrid.SelectedItems)
			{
				string dateFormat = Utils.GetDateFormat(ECGSettings.DateFormat);
				PatientInfo patientInfo = item.GetPatientInfo(dateFormat);
				PatientWindow patientWindow = new PatientWindow();
				patientWindow.IsNewButton = true;
				patientWindow.IsUrgentCheckBox = false;
				patientWindow.Patient = patientInfo;
				patientWindow.IsWorklistInfo = true;
				patientWindow.ShowDialog();
				// Nothing is written unless the dialog closed with OK and mandatory or
				// complementary fields were actually changed.
				if (patientWindow.Result != MessageBoxResult.OK || (!patientWindow.IsModifiedMandatory && !patientWindow.IsModifiedComplementary))
				{
					break;
				}
				// The edited patient data is copied back into the worklist item and saved to the
				// database before the grid reloads.
				item.SetPatientInfo(patientWindow.Patient, dateFormat);
				instance.UpdateRecord(item);
				UpdateWorklist();
				break;
			}
			worklistDataGrid.SelectedIndex = selectedIndex;
		}

		private void updateButton_Click(object sender, RoutedEventArgs e)
		{
			(sender as UniversalButton).IsChecked = false;
			// PACS mode always rebuilds the list from the server. GDT work type 0 and EMR/HIS
			// delete the selection. GDT work type 1 fetches when nothing is selected and deletes
			// otherwise. Any other mode only reloads.
			if (Settings.Default.fileServer == (int)FileformatType.PACS_SERVER)
			{
				tPACSSearchInfo searchInfo = GetPACSSearchInfo();
				Task.Run(delegate
				{
					PACSWorklistUpdate(searchInfo);
				});
				return;
			}
			else if (Settings.Default.fileServer == (int)FileformatType.GDT_SERVER)
			{
				if (Settings.Default.gdtWorkType == 0)
				{
					DeleteSelectedWorklist();
				}
				else
				{
					if (worklistDataGrid.SelectedItems.Count <= 0)
					{
						// Returns early because GDTWorklistUpdate reloads the grid and button
						// states after its fetch.
						Task.Run(delegate
						{
							GDTWorklistUpdate();
						});
						return;
					}
					DeleteSelectedWorklist();
				}
			}
			else if (Settings.Default.fileServer == (int)FileformatType.EMR_HIS_SERVER)
			{
				DeleteSelectedWorklist();
			}
			UpdateWorklist();
		}

		/// <summary>
		/// Rebuilds each order's key from the grid item. ScheduleTime is parsed back from its
		/// display string, so it must use the same format WorklistCollectionJob used; otherwise
		/// ParseExact throws.
		/// </summary>
		private void DeleteSelectedWorklist()
		{
			List<Worklist> list = new List<Worklist>();
			string dateTimeFormat = Utils.GetDateTimeFormat(ECGSettings.DateFormat);
			foreach (WorklistItem selectedItem in worklistDataGrid.SelectedItems)
			{
				list.Add(new Worklist
				{
					Id = selectedItem.Key,
					Type = StudyEnum.ECG,
					ScheduleTime = DateTime.ParseExact(selectedItem.ScheduleTime, dateTimeFormat, null),
					PatientId = selectedItem.ID
				});
			}
			// No delete call is made when nothing is selected.
			if (list.Count > 0)
			{
				SecureSQLite3Interface.GetInstance().DeleteRecord(list);
			}
		}

		/// <summary>
		/// The date range always comes from settings. Search text is added only when Tag is 1:
		/// combobox index 0 fills id, 1 name, 2 access number, and any other index adds no text
		/// filter.
		/// </summary>
		private tPACSSearchInfo GetPACSSearchInfo()
		{
			tPACSSearchInfo result = new tPACSSearchInfo
			{
				startDay = ECGSettings.PACSDateRangeStart,
				endDay = ECGSettings.PACSDateRangeEnd
			};
			if ((int)searchBox.Tag == 1)
			{
				switch (searchForCombobox.SelectedIndex)
				{
				case 0:
					result.id = searchBox.Text;
					break;
				case 1:
					result.name = searchBox.Text;
					break;
				case 2:
					result.accessNo = searchBox.Text;
					break;
				}
			}
			return result;
		}

		private void PACSWorklistUpdate(tPACSSearchInfo searchInfo)
		{
			// The async lambda runs as an Action, so Dispatcher.Invoke returns at the first await
			// and the worker task does not wait for the query. The rest of the lambda resumes on
			// the UI thread.
			base.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(async delegate
			{
				ProgressWindow searchingWnd = new ProgressWindow();
				searchingWnd.Title = Properties.Resources.SEARCHING;
				searchingWnd.Message = Properties.Resources.PLEASEWAIT;
				searchingWnd.Show();
				// The table is emptied before the query, so a failed query leaves the grid empty.
				ECGModule.DB.DeleteTable("WorklistTable");
				await QueryWorklist(searchInfo);
				searchingWnd.Close();
				// Reuses _lastQueryCondition so an active search still filters the fresh results.
				UpdateWorklist(_lastQueryCondition);
				UpdateWorklistButtonStatus();
			}));
		}

		private void GDTWorklistUpdate()
		{
			base.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(async delegate
			{
				ProgressWindow searchingWnd = new ProgressWindow();
				searchingWnd.Title = Properties.Resources.SEARCHING;
				searchingWnd.Message = Properties.Resources.PLEASEWAIT;
				searchingWnd.Show();
				// fetched is false when the GDT session fetch fails; a network warning is shown,
				// but the grid is reloaded either way.
				bool fetched = await ECGModule.GdtSessionFetchRecord();
				searchingWnd.Close();
				if (!fetched)
				{
					ShowWarning(Properties.Resources.NETWORKERROR);
				}
				UpdateWorklist();
				UpdateWorklistButtonStatus();
			}));
		}

		/// <summary>
		/// For each selected order, an existing patient with the same ID is updated in the database
		/// and in files under its stored key. Otherwise a new patient record is created.
		/// ExamRequired is raised in both cases.
		/// </summary>
		private void examButton_Click(object sender, RoutedEventArgs e)
		{
			SecureSQLite3Interface instance = SecureSQLite3Interface.GetInstance();
			(sender as UniversalButton).IsChecked = false;
			foreach (WorklistItem selectedItem in worklistDataGrid.SelectedItems)
			{
				string dateFormat = Utils.GetDateFormat(ECGSettings.DateFormat);
				PatientInfo patientInfo = selectedItem.GetPatientInfo(dateFormat);
				if (instance.IsExistSameID(selectedItem.ID))
				{
					PatientInfo patientInfoFromDB = ECGModule.DB.ReadPatientInfo(selectedItem.ID);
					patientInfo.Key = patientInfoFromDB.Key;
					// The register date of a reused patient is moved to today's date.
					patientInfo.RegisterDate = DateTime.Now.Date;
					instance.UpdateRecord(patientInfo);
					FileUtils.UpdateFilePatientInfo(patientInfo, Properties.Resources.APPLYWORKODER);
				}
				else
				{
					instance.CreateRecord(patientInfo, true);
				}
				this.ExamRequired?.Invoke(patientInfo, selectedItem);
			}
		}

		/// <summary>
		/// Copies the grid selection into each item's IsChecked, which backs the row check images,
		/// and then refreshes the buttons.
		/// </summary>
		private void worklistDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			foreach (WorklistItem addedItem in e.AddedItems)
			{
				addedItem.IsChecked = true;
			}
			foreach (WorklistItem removedItem in e.RemovedItems)
			{
				removedItem.IsChecked = false;
			}
			UpdateWorklistButtonStatus();
		}

		/// <summary>
		/// Patient and exam buttons need exactly one selected row. In GDT work type 1, zero
		/// selected gives an enabled UPDATE button and two selected give DELETE. In other non-PACS
		/// modes, update is enabled only with a selection.
		/// </summary>
		private void UpdateWorklistButtonStatus()
		{
			int count = worklistDataGrid.SelectedItems.Count;
			patientButton.IsEnabled = count == 1;
			examButton.IsEnabled = count == 1;
			if (Settings.Default.fileServer == (int)FileformatType.PACS_SERVER)
			{
				updateButton.IsEnabled = true;
				searchForCombobox.IsEnabled = true;
			}
			else if (Settings.Default.fileServer == (int)FileformatType.GDT_SERVER)
			{
				if (Settings.Default.gdtWorkType == 1)
				{
					updateButton.IsEnabled = true;
					updateButton.Content = ((count == 0) ? Properties.Resources.UPDATE : Properties.Resources.DELETE);
				}
				else
				{
					updateButton.IsEnabled = count > 0;
					updateButton.Content = Properties.Resources.DELETE;
				}
				searchForCombobox.IsEnabled = false;
			}
			else
			{
				updateButton.IsEnabled = count > 0;
				searchForCombobox.IsEnabled = false;
			}
		}

		private void searchBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			// Tag may still be null here, so it is checked before the cast. The placeholder is
			// cleared the first time the box gets focus.
			if (searchBox.Tag == null || (int)searchBox.Tag == 0)
			{
				ReadySearchBox();
			}
		}

		private void searchBox_KeyDown(object sender, KeyEventArgs e)
		{
			// Escape restores the placeholder and reloads the unfiltered list.
			if (e.Key == Key.Escape)
			{
				ClearSearchBox();
				UpdateWorklist();
			}
			else if ((int)searchBox.Tag == 0)
			{
				ReadySearchBox();
			}
		}

		private void ClearSearchBox()
		{
			// Tag is set to 0 before Text changes, so searchBox_TextChanged treats the placeholder
			// as no filter.
			searchBox.Tag = 0;
			// The placeholder is the SEARCHTEXT resource followed by a space, the current date as
			// yyyyMMdd and a closing parenthesis.
			searchBox.Text = Properties.Resources.SEARCHTEXT + DateTime.Now.ToString(" yyyyMMdd)");
			Keyboard.ClearFocus();
		}

		private void ReadySearchBox()
		{
			// Tag becomes 1 before Text is cleared, so the resulting TextChanged event sees empty
			// user text and reloads with no condition.
			searchBox.Tag = 1;
			searchBox.Text = null;
			searchBox.Focus();
		}

		private void searchForCombobox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Ignored until the page is loaded; it only resets the placeholder while no user text
			// is present.
			if (IsLoaded && (int)searchBox.Tag == 0)
			{
				ClearSearchBox();
			}
		}

		/// <summary>
		/// Builds an SQL condition fragment from the search text. Single quotes are doubled, so
		/// O'Neil becomes O''Neil. Text that is empty or still the placeholder yields a null
		/// condition, which means no filter.
		/// </summary>
		private void searchBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			string condition = null;
			if (searchBox.Text.Length > 0 && (int)searchBox.Tag != 0)
			{
				string keyword = searchBox.Text.Replace("'", "''");
				condition = "(PatientId LIKE '%" + keyword + "%' OR FirstName LIKE '%" + keyword + "%' OR LastName LIKE '%" + keyword + "%' OR AccessNum LIKE '%" + keyword + "%' ";
				// Exceptions from the date condition builder are swallowed, so text that is not a
				// date still searches the ID, name and access number columns.
				try
				{
					condition += Util.GetDateSearchConditionStatement(searchBox.Text);
				}
				catch
				{
				}
				// Closes the parenthesis opened with the PatientId clause after any date condition
				// has been appended.
				condition += ")";
			}
			UpdateWorklist(condition);
		}

		private void searchBoxDeleteButton_Click(object sender, RoutedEventArgs e)
		{
			ReadySearchBox();
		}

		private void UpdateWorklist(string condition = null)
		{
			SecureSQLite3Interface instance = SecureSQLite3Interface.GetInstance();
			_worklistCount = instance.ReadRecordCountFrom("WorklistTable", null);
			// The row header width is Utils.DigitFrom(_worklistCount) * 14 + 25; a DigitFrom
			// result of 3 gives 67.
			worklistDataGrid.RowHeaderWidth = Utils.DigitFrom(_worklistCount) * 14 + 25;
			worklistDataGrid.ItemsSource = _worklistCollection;
			_lastQueryCondition = condition;
			// Task.Run only hands off the job; WorklistCollectionJob itself runs its work through
			// the dispatcher.
			Task.Run(delegate
			{
				WorklistCollectionJob(instance, condition);
			});
		}

		/// <summary>
		/// The whole read and collection rebuild run on the UI thread through Dispatcher.Invoke,
		/// because the bound collection is changed there.
		/// </summary>
		private void WorklistCollectionJob(SecureSQLite3Interface db, string condition)
		{
			base.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate
			{
				_worklistCollection.Clear();
				string dateFormat = Utils.GetDateFormat(ECGSettings.DateFormat);
				string dateTimeFormat = Utils.GetDateTimeFormat(ECGSettings.DateFormat);
				// Reads the rows in pages of _worklistGridPageSize (76). The loop
				// bound is the unfiltered row count taken in UpdateWorklist, so a filtered query
				// may return fewer rows than pages requested, and an empty page is simply skipped.
				for (int j = 0; j < _worklistCount; j += _worklistGridPageSize)
				{
					DataSet dataSet = db.ReadWorklistRecord(condition, j, _worklistGridPageSize);
					// A page that returns no table is skipped.
					if (dataSet.Tables.Count <= 0)
					{
						continue;
					}
					foreach (DataRow row in dataSet.Tables[0].Rows)
					{
						// Value columns are read with Field<T> and need non-null data. Text
						// columns may be null and stay null after the null-conditional Trim.
						int key = row.Field<int>("Id");
						// Dates are turned into display strings here; DeleteSelectedWorklist
						// parses ScheduleTime back with the same date-time format.
						string scheduleTime = row.Field<DateTime>("ScheduleTime").ToString(dateTimeFormat);
						string accessNumber = row.Field<string>("AccessNum")?.Trim();
						string studyUid = row.Field<string>("StudyUId")?.Trim();
						string description = row.Field<string>("StudyDescription")?.Trim();
						string physician = row.Field<string>("Physician")?.Trim();
						string id = row.Field<string>("PatientId")?.Trim();
						string name = row.Field<string>("FirstName")?.Trim();
						string family = row.Field<string>("LastName")?.Trim();
						string birth = row.Field<DateTime>("Birthday").ToString(dateFormat);
						int age = row.Field<int>("Age");
						GenderEnum gender = (GenderEnum)row.Field<int>("Gender");
						string sex = Utils.GenderLabelFrom(gender);
						int race = row.Field<int>("Race");
						double weight = row.Field<double>("Weight");
						double height = row.Field<double>("Height");
						AgeEnum ageUnit = (AgeEnum)row.Field<int>("AgeUnit");
						SmokeEnum smoke = (SmokeEnum)row.Field<int>("Smoke");
						bool pacemaker = row.Field<int>("Pacemaker") > 0;
						string department = row.Field<string>("Department")?.Trim();
						string roomNum = row.Field<string>("RoomNum")?.Trim();
						_worklistCollection.Add(new WorklistItem
						{
							IsChecked = false,
							ID = id,
							LastName = family,
							FirstName = name,
							BirthDate = birth,
							Sex = sex,
							ScheduleTime = scheduleTime,
							Key = key,
							AccessNumber = accessNumber,
							StudyUid = studyUid,
							StudyDescription = description,
							Physician = physician,
							Age = age,
							Weight = weight,
							Height = height,
							Race = (RaceEnum)race,
							Gender = gender,
							AgeUnit = ageUnit,
							Smoke = smoke,
							Pacemaker = pacemaker,
							Department = department,
							RoomNum = roomNum
						});
					}
				}
				// Shows the no-result element only when the rebuilt collection is empty.
				noResult.Visibility = ((_worklistCollection.Count > 0) ? Visibility.Collapsed : Visibility.Visible);
			}));
		}

		/// <summary>
		/// Runs entirely on a worker task. Missing network settings show a warning and no query is
		/// made. A failed connection check sets code 1 without calling the native query.
		/// </summary>
		private async Task QueryWorklist(tPACSSearchInfo searches)
		{
			await Task.Run(delegate
			{
				string ownTitle;
				string aeTitle;
				string ip;
				string port;
				if (CheckWorklistNetworkSettings(out ownTitle, out aeTitle, out ip, out port))
				{
					int errorCode = 0;
					if (!CheckPACSServerConnection())
					{
						errorCode = 1;
					}
					else
					{
						tPACSServerInfo serverInfo = new tPACSServerInfo
						{
							ownAE = ownTitle,
							peerAE = aeTitle,
							peerIP = ip,
							peerPort = int.Parse(port)
						};
						// The modality sent is the settings value in upper case;
						// PACSWorklistCallbackFunc compares against the same value.
						searches.modality = Settings.Default.pacsModalityECG.ToUpper();
						// Stored in the static field before the native call so the delegate stays
						// reachable for the whole query.
						_worklistcallback = PACSWorklistCallbackFunc;
						errorCode = QueryPACSWorklist(Process.GetCurrentProcess().ProcessName, ref serverInfo, ref searches, _worklistcallback);
					}
					if (errorCode != 0)
					{
						// FAILWORKLIST is the default message; codes 1 and 2 switch it to
						// NETWORKERROR.
						string err = Properties.Resources.FAILWORKLIST;
						if (errorCode == 1 || errorCode == 2)
						{
							err = Properties.Resources.NETWORKERROR;
						}
						// The message window is created on the UI thread with a 7000 ms TimeOutMs
						// and kept topmost.
						base.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate
						{
							new MessageWindow
							{
								Topmost = true,
								TimeOutMs = 7000.0,
								Title = Properties.Resources.WORKLIST,
								Image = MessageBoxImage.Hand,
								Button = MessageWindowButton.OK,
								Message = err
							}.ShowDialog();
						}));
					}
				}
			});
		}

		/// <summary>
		/// Static, because it is called from native code. Age is whole days divided by 365, so 3652
		/// days give 10. If birth does not parse, birthDate stays now and age stays 0.
		/// </summary>
		public static void PACSWorklistCallbackFunc(ref tPACSWorklist item)
		{
			DateTime birthDate = DateTime.Now;
			int age = 0;
			try
			{
				birthDate = DateTime.ParseExact(item.birth, "yyyyMMdd", null);
				age = (DateTime.Now.Date - birthDate).Days / 365;
			}
			catch
			{
			}
			// Items whose trimmed, upper-cased modality differs from the configured one are
			// dropped before anything is stored.
			if (Settings.Default.pacsModalityECG.ToUpper() != item.modality.Trim().ToUpper())
			{
				return;
			}
			Worklist worklist = new Worklist
			{
				Type = StudyEnum.ECG,
				StudyUId = item.studyUid,
				AccessNum = item.accessNo,
				Physician = item.physician,
				StudyDescription = item.description,
				PatientId = item.id,
				FirstName = Utils.GetNameFrom(item.name, NameEnum.First),
				LastName = Utils.GetNameFrom(item.name, NameEnum.Last),
				Birthday = birthDate,
				Age = age,
				AgeUnit = AgeEnum.Year,
				Gender = Utils.GenderEnumFrom(item.gender),
				Race = RaceEnum.Unknown,
				Weight = 0.0,
				Height = 0.0
			};
			try
			{
				// The schedule is the date at midnight plus the time of day from HHmmss or
				// HHmmss.FFFFFF; if either part fails to parse, the schedule falls back to now.
				worklist.ScheduleTime = DateTime.ParseExact(item.date, "yyyyMMdd", null);
				worklist.ScheduleTime += DateTime.ParseExact(item.time, new[] { "HHmmss", "HHmmss.FFFFFF" }, null, DateTimeStyles.None).TimeOfDay;
			}
			catch
			{
				worklist.ScheduleTime = DateTime.Now;
			}
			// Each accepted item is written straight to the database; the grid shows it only after
			// PACSWorklistUpdate reloads.
			SecureSQLite3Interface.GetInstance().CreateRecord(worklist);
		}

		private bool CheckPACSServerConnection()
		{
			string ip = ECGSettings.PACSWorklistIP;
			int port = int.Parse(ECGSettings.PACSWorklistPort);
			// Checks that the worklist server accepts a connection at the configured IP and port,
			// passing 3000 as the third argument.
			return Utils.CheckServerConnection(ip, port, 3000);
		}

		private bool CheckWorklistNetworkSettings(out string ownTitle, out string aeTitle, out string ip, out string port)
		{
			ownTitle = ECGSettings.PACSDeviceAETitle;
			aeTitle = ECGSettings.PACSWorklistAETitle;
			ip = ECGSettings.PACSWorklistIP;
			port = ECGSettings.PACSWorklistPort;
			return CheckNetworkSettings(ownTitle, aeTitle, ip, port);
		}

		/// <summary>
		/// Checks the fields in order: own AE title, server AE title, IP, then port. The first
		/// empty one shows its warning and returns false. A port of "" or one that parses to 0
		/// shows CHECKPORT.
		/// </summary>
		private bool CheckNetworkSettings(string ownTitle, string aeTitle, string ip, string port)
		{
			switch (ownTitle)
			{
			case "":
				ShowWarning(Properties.Resources.CHECKDEVICE);
				return false;
			default:
				switch (aeTitle)
				{
				case "":
					ShowWarning(Properties.Resources.CHECKSERVERAE);
					return false;
				default:
					switch (ip)
					{
					case "":
						ShowWarning(Properties.Resources.CHECKIP);
						return false;
					default:
						switch (port)
						{
						case "":
							break;
						default:
							if (int.Parse(port) != 0)
							{
								return true;
							}
							break;
						}
						ShowWarning(Properties.Resources.CHECKPORT);
						return false;
					}
				}
			}
		}

		/// <summary>
		/// Safe to call from a worker thread: Invoke marshals to the UI thread and waits until the
		/// modal warning is closed.
		/// </summary>
		private void ShowWarning(string message)
		{
			base.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate
			{
				new MessageWindow
				{
					Title = Properties.Resources.WARNING,
					Message = message,
					Image = MessageBoxImage.Exclamation,
					Button = MessageWindowButton.OK
				}.ShowDialog();
			}));
		}

		/// <summary>
		/// Shared Updated handler for both the GDT and OCX sessions; it moves the reload onto the
		/// UI thread before touching the grid.
		/// </summary>
		private void UpdateGdtWorklist()
		{
			base.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate
			{
				UpdateWorklist();
			}));
		}

		/// <summary>
		/// IPrintMenu member with an empty body; printing is disabled through SetEnable(false) when
		/// the page loads.
		/// </summary>
		public void PrintMenuSelected()
		{
		}
	}
}
