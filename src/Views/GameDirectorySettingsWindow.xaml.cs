/*
 * Lets the user keep a list of game names paired with their install folders, stored as JSON in
 * BrireVo/game_directories.json under the user's AppData. The window loads that file into an
 * observable collection when it is built. Add, change and remove edit only that collection, and
 * nothing reaches disk until Save writes the whole list, while Cancel just closes the window.
 * After Loaded, the game-name combo box is filled from TYPE_1 mods returned by the optional
 * ModService plus the names already registered. Folder choices must pass ValidateGameDirectory,
 * and the static GetGameDirectory reads the saved file for other callers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
using BrireVo.Client.Services;
using Serilog;

namespace BrireVo.Client.Views
{
    public partial class GameDirectorySettingsWindow : Window
    {
        /// <summary>
        /// Working copy of the list. It is bound to GameDirectoryList and reaches disk only through
        /// SaveDirectories.
        /// </summary>
        private ObservableCollection<GameDirectory> _gameDirectories;
        private readonly string _settingsFilePath;
        /// <summary>
        /// Optional; when it is null, the combo box offers only the names already registered.
        /// </summary>
        private readonly ModService? _modService;

        public GameDirectorySettingsWindow(ModService? modService = null)
        {
            InitializeComponent();

            // The static GetGameDirectory builds the same path, so both read and write one file.
            _settingsFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BrireVo",
                "game_directories.json"
            );

            _modService = modService;
            _gameDirectories = new ObservableCollection<GameDirectory>();
            // The collection is filled before RefreshUI, which uses its count to show or hide the
            // empty-state panel.
            LoadSavedDirectories();
            RefreshUI();

            // Load game list from API
            this.Loaded += async (s, e) => await LoadGameListAsync();
        }

        /// <summary>
        /// A missing file leaves the list empty and shows no message. Unreadable or malformed JSON
        /// is logged and reported in a warning box.
        /// </summary>
        private void LoadSavedDirectories()
        {
            try
            {
                if (File.Exists(_settingsFilePath))
                {
                    var json = File.ReadAllText(_settingsFilePath);
                    var directories = JsonSerializer.Deserialize<List<GameDirectory>>(json);

                    if (directories != null)
                    {
                        foreach (var dir in directories)
                        {
                            _gameDirectories.Add(dir);
                            
                            // Log if directory doesn't exist, but still add it so user can remove it
                            if (!Directory.Exists(dir.DirectoryPath))
                            {
                                Log.Warning("Game directory no longer exists but keeping in list for cleanup: {Game} -> {Path}", 
                                    string.IsNullOrEmpty(dir.GameName) ? "(orphan)" : dir.GameName, dir.DirectoryPath);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error loading saved game directories");
                MessageBox.Show("Kaydedilmiş oyun dizinleri yüklenirken hata oluştu.", "Hata", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Writes the whole collection and replaces the file. The exception is rethrown after
        /// logging, so Save_Click can keep the window open and show its own error.
        /// </summary>
        private void SaveDirectories()
        {
            try
            {
                var dir = Path.GetDirectoryName(_settingsFilePath);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                var json = JsonSerializer.Serialize(_gameDirectories.ToList(), new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_settingsFilePath, json);

                Log.Information("Game directories saved: {Count} entries", _gameDirectories.Count);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error saving game directories");
                throw;
            }
        }

        /// <summary>
        /// Clearing ItemsSource before assigning the same collection again makes the list rebuild
        /// every row. That way in-place edits, such as the path set by ChangeDirectory_Click,
        /// appear even if the items raise no change notification.
        /// </summary>
        private void RefreshUI()
        {
            GameDirectoryList.ItemsSource = null;
            GameDirectoryList.ItemsSource = _gameDirectories;

            EmptyState.Visibility = _gameDirectories.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AddNewDirectory_Click(object sender, RoutedEventArgs e)
        {
            // Text is read instead of SelectedItem, so a name typed into the combo box is accepted
            // as well as one picked from the list. Surrounding spaces are trimmed.
            var gameName = CmbNewGameName.Text?.Trim();
            if (string.IsNullOrEmpty(gameName))
            {
                MessageBox.Show("Lütfen bir oyun adı seçin veya girin.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Check for duplicates
            if (_gameDirectories.Any(g => !string.IsNullOrEmpty(g.GameName) && g.GameName.Equals(gameName, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show($"{gameName} için zaten bir dizin kayıtlı. Değiştirmek için 'Değiştir' butonunu kullanın.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // This point is reached only when no entry has this name ignoring case, so "Foo" is
            // refused when "foo" is registered. A cancelled dialog returns null and nothing
            // further happens.
            var path = SelectFolder($"{gameName} oyununun kurulu olduğu dizini seçin");
            if (!string.IsNullOrEmpty(path))
            {
                // Checked before the name rule so that a missing folder gets its own message.
                if (!Directory.Exists(path))
                {
                    MessageBox.Show($"Seçilen dizin bulunamadı.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // CRITICAL: Validate selected directory matches game name
                if (!ValidateGameDirectory(gameName, path))
                {
                    ShowInvalidDirectoryError(gameName, path);
                    return;
                }

                // Only the in-memory list changes here; the entry is lost unless Save is clicked.
                _gameDirectories.Add(new GameDirectory
                {
                    GameName = gameName,
                    DirectoryPath = path,
                    AddedAt = DateTime.Now
                });

                RefreshUI();
                // Both are reset so the combo box shows no leftover selection or typed text.
                CmbNewGameName.SelectedIndex = -1;
                CmbNewGameName.Text = "";

                Log.Information("Game directory added: {Game} -> {Path}", gameName, path);
                MessageBox.Show($"{gameName} dizini başarıyla eklendi!", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
                
                // Reloads the combo box so it includes the new name. The call is not awaited, and
                // it queries the backend again when a ModService is present.
                _ = LoadGameListAsync();
            }
        }

        private void ChangeDirectory_Click(object sender, RoutedEventArgs e)
        {
            // The row's button carries the game name in Tag. The lookup is an exact,
            // case-sensitive match, and a missing entry is ignored without a message.
            if (sender is Button btn && btn.Tag is string gameName)
            {
                var directory = _gameDirectories.FirstOrDefault(g => g.GameName == gameName);
                if (directory == null) return;

                var path = SelectFolder($"{gameName} oyununun yeni dizinini seçin");
                if (!string.IsNullOrEmpty(path))
                {
                    if (!Directory.Exists(path))
                    {
                        MessageBox.Show($"Seçilen dizin bulunamadı.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // CRITICAL: Validate selected directory matches game name
                    if (!ValidateGameDirectory(gameName, path))
                    {
                        ShowInvalidDirectoryError(gameName, path);
                        return;
                    }

                    // Edits the existing item in place, so AddedAt is kept and UpdatedAt records
                    // the change. RefreshUI is what makes the row show the new path.
                    directory.DirectoryPath = path;
                    directory.UpdatedAt = DateTime.Now;

                    RefreshUI();
                    Log.Information("Game directory changed: {Game} -> {Path}", gameName, path);
                    MessageBox.Show($"{gameName} dizini güncellendi!", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// Picks a folder with a file dialog. Names are not validated and the file need not exist,
        /// so the user can open the target folder and confirm with the placeholder name. Example:
        /// opening C:\Games\Foo and accepting gives C:\Games\Foo\Folder Selection, so C:\Games\Foo
        /// is returned; picking a real file returns that file's folder.
        /// </summary>
        private string? SelectFolder(string description)
        {
            // Modern folder selection using OpenFileDialog (no external dependencies)
            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Title = description;
            // The filter matches only *.folder, which keeps ordinary files out of the listing.
            dialog.Filter = "Folder|*.folder";
            dialog.FileName = "Folder Selection";
            dialog.CheckFileExists = false;
            dialog.CheckPathExists = true;
            dialog.ValidateNames = false;

            if (dialog.ShowDialog() == true)
            {
                // Get directory from selected path
                return Path.GetDirectoryName(dialog.FileName);
            }
            // Null on cancel; callers treat null or empty as no choice made.
            return null;
        }

        private void RemoveDirectory_Click(object sender, RoutedEventArgs e)
        {
            // Uses the row's DataContext instead of Tag, so entries with an empty GameName, which
            // LoadSavedDirectories keeps for cleanup, can still be removed. Those entries are
            // labelled by their folder name.
            if (sender is Button btn && btn.DataContext is GameDirectory directory)
            {
                var gameName = string.IsNullOrEmpty(directory.GameName) ? $"Orphan Directory: {Path.GetFileName(directory.DirectoryPath ?? "unknown")}" : directory.GameName;
                if (MessageBox.Show($"{gameName} oyun dizinini kaldırmak istediğinizden emin misiniz?", 
                    "Onay", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    _gameDirectories.Remove(directory);
                    RefreshUI();
                    Log.Information("Game directory removed: {Game} ({Path})", gameName, directory.DirectoryPath);
                    MessageBox.Show($"{gameName} başarıyla kaldırıldı.", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // SaveDirectories rethrows, so on failure the window stays open with the edits
                // intact and the catch below shows the error.
                SaveDirectories();
                MessageBox.Show("Ayarlar kaydedildi!", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
                // DialogResult is set before Close so the caller of ShowDialog sees success.
                this.DialogResult = true;
                this.Close();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error saving settings");
                MessageBox.Show("Ayarlar kaydedilirken hata oluştu.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is reverted explicitly: the edits live only in this window's collection, and
            // the file on disk is untouched.
            if (MessageBox.Show("Değişiklikler kaydedilmeyecek. Devam edilsin mi?", "Onay", 
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                this.DialogResult = false;
                this.Close();
            }
        }

        private void CmbNewGameName_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Merges two sources into one set of names: TYPE_1 mods from the backend and the names
        /// already registered. A backend failure is only logged, so the registered names are still
        /// shown, and any other failure is reported in a message box. It is started from UI
        /// handlers, so the code after each await runs on the UI thread and can fill the combo box
        /// directly.
        /// </summary>
        private async Task LoadGameListAsync()
        {
            try
            {
                Log.Information("Starting to load game list...");
                
                // Use HashSet to prevent duplicate game names
                var gameNames = new HashSet<string>();
                
                // Fetch TYPE_1 games from backend API if available
                if (_modService != null)
                {
                    try
                    {
                        Log.Information("Fetching TYPE_1 games from backend API...");
                        var searchParams = new ModSearchParams 
                        { 
                            Limit = 1000,
                            Page = 1
                        };
                        
                        var response = await _modService.GetModsAsync(searchParams);
                        if (response?.Mods != null && response.Mods.Length > 0)
                        {
                            // Only the first page of up to 1000 mods is read. Names come from mods
                            // whose ModType is TYPE_1 ignoring case, and mods with an empty name
                            // or type are skipped.
                            var type1Games = response.Mods
                                .Where(m => !string.IsNullOrEmpty(m.GameName) && 
                                           !string.IsNullOrEmpty(m.ModType) && 
                                           m.ModType.Equals("TYPE_1", StringComparison.OrdinalIgnoreCase))
                                .Select(m => m.GameName!)
                                .Distinct()
                                .ToList();
                            
                            foreach (var gameName in type1Games)
                            {
                                // The set uses the default case-sensitive comparer, so names that
                                // differ only in case stay as separate entries.
                                gameNames.Add(gameName);
                            }
                            
                            Log.Information("Loaded {Count} TYPE_1 games from backend", type1Games.Count);
                        }
                    }
                    catch (Exception apiEx)
                    {
                        Log.Warning(apiEx, "Could not load games from backend API. Will use registered games only.");
                    }
                }

                // Also add registered games
                foreach (var gameDir in _gameDirectories.ToList())
                {
                    // Registered names are added even when the backend offered none, so each saved
                    // game stays selectable. ToList iterates over a copy of the collection.
                    gameNames.Add(gameDir.GameName);
                }

                Log.Information("Total games to display: {Count}", gameNames.Count);

                // Update ComboBox with unique game names
                CmbNewGameName.Items.Clear();
                if (gameNames.Count == 0)
                {
                    Log.Warning("No games found from backend or registered. ComboBox will be empty.");
                }
                else
                {
                    // Names are added in sorted order, because the set itself keeps no order.
                    foreach (var gameName in gameNames.OrderBy(n => n).ToList())
                    {
                        CmbNewGameName.Items.Add(gameName);
                        Log.Debug("Added game to ComboBox: {GameName}", gameName);
                    }
                }

                Log.Information("Game list loaded successfully. Total games: {Count}", gameNames.Count);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error loading game list");
                MessageBox.Show($"Oyun listesi yüklenirken hata oluştu:\n{ex.Message}", "Hata", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }


        /// <summary>
        /// Get the selected directory for a specific game
        /// </summary>
        public static string? GetGameDirectory(string gameName)
        {
            try
            {
                // Reads the saved file directly, not any open window's collection, so unsaved
                // edits are not seen.
                var settingsFilePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "BrireVo",
                    "game_directories.json"
                );

                if (!File.Exists(settingsFilePath))
                {
                    return null;
                }

                var json = File.ReadAllText(settingsFilePath);
                var directories = JsonSerializer.Deserialize<List<GameDirectory>>(json);

                // Returns the first entry whose name matches ignoring case. The result is null
                // when the file is absent, when nothing matches, or when reading or parsing fails.
                var directory = directories?.FirstOrDefault(g => 
                    !string.IsNullOrEmpty(g.GameName) && 
                    g.GameName.Equals(gameName, StringComparison.OrdinalIgnoreCase));
                
                return directory?.DirectoryPath;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error getting game directory for {Game}", gameName);
                return null;
            }
        }

        /// <summary>
        /// Validate if selected directory matches the game name
        /// CRITICAL: Prevents installation if user selects wrong folder
        /// </summary>
        public static bool ValidateGameDirectory(string gameName, string selectedPath)
        {
            // Both inputs must be non-empty; otherwise validation fails without looking at the
            // path.
            if (string.IsNullOrEmpty(gameName) || string.IsNullOrEmpty(selectedPath))
            {
                Log.Warning("Directory validation FAILED: gameName or selectedPath is null/empty");
                return false;
            }

            // Extract folder name from selected path
            var folderName = Path.GetFileName(selectedPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

            // Trailing separators are trimmed first, so C:\Games\Foo\ yields Foo instead of an
            // empty name.
            Log.Information(
                "Directory validation check: gameName='{GameName}', selectedPath='{Path}', folderName='{FolderName}'",
                gameName, selectedPath, folderName);

            // Folder name must match game name exactly (case-insensitive)
            if (folderName.Equals(gameName, StringComparison.OrdinalIgnoreCase))
            {
                // Only the last path segment counts. For game Foo, D:\Lib\common\foo passes, while
                // D:\Games\Foo Deluxe and D:\Foo\bin fail.
                Log.Information(
                    "Directory validation PASSED: Folder name '{FolderName}' matches game name '{GameName}'",
                    folderName, gameName);
                return true;
            }

            // Validation failed
            Log.Warning(
                "Directory validation FAILED: Folder name '{FolderName}' does NOT match game name '{GameName}'",
                folderName, gameName);
            
            return false;
        }

        /// <summary>
        /// Show directory validation error dialog
        /// </summary>
        public static void ShowInvalidDirectoryError(string gameName, string selectedPath)
        {
            // Derives the shown folder name the same way ValidateGameDirectory does, so the
            // message names exactly the segment that was compared. The sample path in the message
            // is built from the game name.
            var folderName = Path.GetFileName(selectedPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            
            MessageBox.Show(
                $"HATALI DIZIN SECILDI!\n\n" +
                $"Sectiginiz klasor: {folderName}\n" +
                $"Olmasi gereken klasor: {gameName}\n\n" +
                $"ONEMLI: Klasor adi TAMAMEN eslesmelidir!\n\n" +
                $"Dogru ornek:\n" +
                $"C:\\Program Files\\Steam\\steamapps\\common\\{gameName}\n\n" +
                $"Yanlis ornekler:\n" +
                $"- Masaustu (YANLIS)\n" +
                $"- Yeni Klasor (YANLIS)\n" +
                $"- Belgelerim (YANLIS)",
                "Gecersiz Dizin - Indirme Engellendi",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
