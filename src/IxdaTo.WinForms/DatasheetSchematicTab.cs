/*
 * Shows a shared catalog of datasheet or schematic reference files as a tree, previews the
 * selected file and saves it to disk. The catalog is fetched once with a bearer token, falls back
 * to a local JSON file when nothing usable comes back, and is kept in a static list shared by
 * every instance; each tab then filters that list by its own kind. Selecting a node downloads the
 * file to a temp path for preview, and a generation counter plus a cancellation token discard
 * results from selections that were replaced. DOWNLOAD reuses that temp file when it still
 * matches, otherwise it streams the URL again, and extra buttons open local files in a boardview
 * window or an external launcher.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using ZENTATIA_MANAGEMENT;
using ZENTATIA_MANAGEMENT.Forms;

namespace IxdaTo.WinForms;

/// <summary>
/// Tab Datasheet / Schematic: data dari service database bersama.
/// Pilih item pada tree di sebelah kiri; pratinjau tampil di kanan; DOWNLOAD di bawah pratinjau.
/// </summary>
public sealed class DatasheetSchematicTab : UserControl
{
    /// <summary>
    /// Catalog endpoint; FetchCatalogAsync calls it with a bearer token and asks for JSON.
    /// </summary>
    private const string CatalogUrl = "https://service.example/api/teknisi/media/datasheet?status=catalog";

    /// <summary>
    /// One client shared by catalog, preview and download requests from every instance, with a
    /// 45-second timeout.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };

    /// <summary>
    /// Fixed top-level nodes of the datasheet tree, in display order; "Lainnya" is the catch-all
    /// bucket in MatchCategory, so it must stay in this list.
    /// </summary>
    private static readonly string[] DatasheetCategories =
        { "SOC", "EMMC", "UFS", "IC Power", "IC Charging", "IC WiFi/Bluetooth", "IC PD", "IC Light", "Lainnya" };

    /// <summary>
    /// Top-level nodes of the schematic tree; there is no catch-all, so an item whose category
    /// matches neither name is not shown.
    /// </summary>
    private static readonly string[] SchematicCategories = { "Android", "iPhone" };

    /// <summary>
    /// Static cache holding items of both kinds for every tab instance; null until the first fetch.
    /// </summary>
    private static List<RefItem>? _cache;
    /// <summary>
    /// Serializes FetchCatalogAsync so two tabs loading at once do not fetch twice; the second
    /// waits and then gets the cached list.
    /// </summary>
    private static readonly SemaphoreSlim CacheLock = new(1, 1);

    /// <summary>
    /// Normalized to exactly "schematic" or "datasheet"; tree layout, labels and filtering all
    /// compare against these two strings.
    /// </summary>
    private readonly string _kind;
    private readonly TextBox _txtSearch = new();
    private readonly TreeView _tree = new();
    private readonly PictureBox _pic = new();
    private readonly Label _lblPreviewHint = new();
    private readonly Label _lblHint = new();
    private readonly Button _btnDownload = new();
    private readonly Button _btnReload = new();

    /// <summary>
    /// Item whose preview is shown; UpdateDownloadButton and BtnDownload_Click read it, and
    /// ClearPreview resets it to null.
    /// </summary>
    private RefItem? _selected;
    /// <summary>
    /// Temp file behind the current preview, reused by DOWNLOAD and deleted whenever the preview is
    /// replaced or cleared.
    /// </summary>
    private string? _previewTempPath;
    private CancellationTokenSource? _previewCts;
    /// <summary>
    /// Incremented by CancelPreviewLoad; LoadPreviewAsync captures it before awaiting and drops its
    /// result if the value has changed meanwhile.
    /// </summary>
    private int _previewGeneration;
    /// <summary>
    /// Blocks a second DOWNLOAD click while a save is in progress.
    /// </summary>
    private bool _downloadBusy;
    /// <summary>
    /// Set after the first completed fetch; until then each time the control becomes visible it
    /// starts a load.
    /// </summary>
    private bool _loaded;

    // Form boardview (satu instance)
    private static SchematicBoardviewForm? _sbvForm;
    /// <summary>
    /// Window for datasheet mode opened by OpenLocalDatasheet, kept apart from the schematic
    /// window; both are static, so every tab instance reuses the same ones.
    /// </summary>
    private static SchematicBoardviewForm? _dsForm;

    public DatasheetSchematicTab(string kind)
    {
        // Any value other than "schematic" (case-insensitive), including null, makes a datasheet
        // tab.
        _kind = string.Equals(kind, "schematic", StringComparison.OrdinalIgnoreCase) ? "schematic" : "datasheet";
        BuildUi();
        VisibleChanged += async (_, _) =>
        {
            // Loading waits until the tab is first shown; after a completed load only MUAT ULANG
            // fetches again.
            if (Visible && !_loaded)
                await EnsureLoadedAsync();
        };
    }

    /// <summary>
    /// Builds a header strip with title, search box, reload button, a kind-specific button and a
    /// hint label, then a split view with the tree on the left and the preview plus DOWNLOAD on the
    /// right.
    /// </summary>
    private void BuildUi()
    {
        Dock = DockStyle.Fill;
        BackColor = Color.White;

        var kindLabel = _kind == "schematic" ? "SCHEMATIC" : "DATASHEET";
        var accent = Color.DarkCyan;

        var head = new Panel { Dock = DockStyle.Top, Height = 72 };
        var title = new Label
        {
            Text = kindLabel + " — referensi bersama SERVICE DATABASE",
            AutoSize = true,
            Font = new Font("Segoe UI", 11F, FontStyle.Bold),
            ForeColor = accent,
            Location = new Point(10, 6)
        };
        var lblSearch = new Label
        {
            Text = "Cari",
            AutoSize = true,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor = accent,
            Location = new Point(10, 36)
        };
        _txtSearch.SetBounds(48, 33, 220, 24);
        _txtSearch.Font = new Font("Segoe UI", 9F);
        // Each keystroke re-filters the cached list, which also clears the current preview and
        // selection.
        _txtSearch.TextChanged += (_, _) => RebuildTree();

        _btnReload.Text = "MUAT ULANG";
        _btnReload.SetBounds(280, 30, 110, 28);
        _btnReload.FlatStyle = FlatStyle.Flat;
        _btnReload.FlatAppearance.BorderColor = accent;
        _btnReload.ForeColor = accent;
        _btnReload.Font = new Font("Segoe UI", 8.25F, FontStyle.Bold);
        _btnReload.Cursor = Cursors.Hand;
        // forceReload skips both the _loaded check and the static cache, so the server is asked
        // again.
        _btnReload.Click += async (_, _) => await EnsureLoadedAsync(forceReload: true);

        if (_kind == "schematic")
        {
            var btnSchem = new Button { Text = "SCHEMATIC BOARDVIEW" };
            btnSchem.SetBounds(400, 30, 190, 28);
            btnSchem.FlatStyle = FlatStyle.Flat;
            btnSchem.FlatAppearance.BorderColor = Color.DarkRed;
            btnSchem.ForeColor = Color.DarkRed;
            btnSchem.Font = new Font("Segoe UI", 8.25F, FontStyle.Bold);
            btnSchem.Cursor = Cursors.Hand;
            btnSchem.Click += (_, _) => OpenSchematicBoardview();
            head.Controls.Add(btnSchem);
        }
        else
        {
            var btnOpenLocal = new Button { Text = "BUKA DATASHEET LOKAL" };
            btnOpenLocal.SetBounds(400, 30, 190, 28);
            btnOpenLocal.FlatStyle = FlatStyle.Flat;
            btnOpenLocal.FlatAppearance.BorderColor = Color.DarkRed;
            btnOpenLocal.ForeColor = Color.DarkRed;
            btnOpenLocal.Font = new Font("Segoe UI", 8.25F, FontStyle.Bold);
            btnOpenLocal.Cursor = Cursors.Hand;
            btnOpenLocal.Click += (_, _) => OpenLocalDatasheet();
            head.Controls.Add(btnOpenLocal);
        }

        _lblHint.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        _lblHint.SetBounds(610, 33, 400, 30);
        _lblHint.Font = new Font("Segoe UI", 8F);
        _lblHint.ForeColor = Color.DimGray;
        _lblHint.Text = "Pilih item di daftar kiri untuk pratinjau. DOWNLOAD menyimpan file.";

        head.Controls.AddRange(new Control[] { title, lblSearch, _txtSearch, _btnReload, _lblHint });

        // Panel1 is fixed, so the tree keeps its 280 px when the control is resized and the
        // preview takes the rest.
        var split = new SplitContainer { Dock = DockStyle.Fill, Width = 1000, FixedPanel = FixedPanel.Panel1, SplitterDistance = 280 };
        split.Panel1.Padding = new Padding(8, 4, 4, 8);
        split.Panel2.Padding = new Padding(4, 4, 8, 8);

        _tree.Dock = DockStyle.Fill;
        _tree.BorderStyle = BorderStyle.FixedSingle;
        _tree.Font = new Font("Segoe UI", 9F);
        _tree.ForeColor = Color.DarkSlateGray;
        // Keeps the selected node highlighted while focus is in the preview or on DOWNLOAD.
        _tree.HideSelection = false;
        // Category and group nodes carry no RefItem in Tag, so selecting them clears the preview
        // instead of loading one.
        _tree.AfterSelect += async (_, e) =>
        {
            if (e.Node?.Tag is RefItem item)
                await LoadPreviewAsync(item);
            else
                ClearPreview(showEmptyHint: true);
        };
        split.Panel1.Controls.Add(_tree);

        // Panel kanan: pratinjau (atas) + DOWNLOAD (bawah)
        var pnlPreview = new Panel { Dock = DockStyle.Fill, BackColor = Color.WhiteSmoke, BorderStyle = BorderStyle.FixedSingle };
        var pnlImage = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(4) };

        _pic.Dock = DockStyle.Fill;
        _pic.BackColor = Color.White;
        _pic.SizeMode = PictureBoxSizeMode.Zoom;
        _pic.Visible = false;
        _lblPreviewHint.Dock = DockStyle.Fill;
        _lblPreviewHint.BackColor = Color.White;
        _lblPreviewHint.Font = new Font("Segoe UI", 10F);
        _lblPreviewHint.ForeColor = Color.DimGray;
        _lblPreviewHint.Text = "Pilih item di daftar kiri";
        _lblPreviewHint.TextAlign = ContentAlignment.MiddleCenter;
        pnlImage.Controls.Add(_pic);
        // _pic and the hint label fill the same area; the preview code shows exactly one of them
        // at a time.
        pnlImage.Controls.Add(_lblPreviewHint);

        var pnlDetail = new Panel { Dock = DockStyle.Bottom, Height = 54, BackColor = Color.WhiteSmoke, Padding = new Padding(8, 6, 8, 6) };
        _btnDownload.Text = "DOWNLOAD";
        _btnDownload.Enabled = false;
        _btnDownload.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _btnDownload.SetBounds(0, 7, 140, 40);
        _btnDownload.FlatStyle = FlatStyle.Flat;
        _btnDownload.FlatAppearance.BorderColor = accent;
        _btnDownload.ForeColor = accent;
        _btnDownload.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _btnDownload.Cursor = Cursors.Hand;
        _btnDownload.Click += BtnDownload_Click;
        // Keeps DOWNLOAD right-aligned with a 10 px margin, never further left than 8 px: a 300 px
        // panel puts it at 300 − 140 − 10 = 150.
        pnlDetail.Resize += (_, _) => _btnDownload.Left = Math.Max(8, pnlDetail.Width - _btnDownload.Width - 10);
        pnlDetail.Controls.Add(_btnDownload);

        pnlPreview.Controls.Add(pnlImage);
        pnlPreview.Controls.Add(pnlDetail);
        split.Panel2.Controls.Add(pnlPreview);

        // The Fill-docked split is added before the Top-docked header so the header claims its
        // strip first and the split fills what is left.
        Controls.Add(split);
        Controls.Add(head);
    }

    // ─── Load & tree ─────────────────────────────────────────────────

    private async Task EnsureLoadedAsync(bool forceReload = false)
    {
        // Already loaded and not forced: only re-filter the cached list.
        if (_loaded && !forceReload)
        {
            RebuildTree();
            return;
        }

        try
        {
            UseWaitCursor = true;
            _lblHint.Text = "Memuat katalog…";
            // Resumes on the UI thread, because the tree and labels are updated after the await.
            var all = await FetchCatalogAsync(forceReload).ConfigureAwait(true);
            _loaded = true;
            RebuildTree(all);
            // Counts this tab's kind in the whole catalog, ignoring the search text.
            int n = all.Count(i => string.Equals(i.Kind, _kind, StringComparison.OrdinalIgnoreCase));
            _lblHint.Text = n == 0
                ? "Belum ada data. Tambahkan lewat MANAJEMEN SERVIS."
                : $"Katalog dimuat ({n} item). Pilih item untuk pratinjau, lalu DOWNLOAD.";
        }
        catch (Exception ex)
        {
            _lblHint.Text = "Gagal memuat katalog.";
            // _loaded stays false here, so showing the tab again retries the load.
            _lblPreviewHint.Text = "Gagal memuat: " + ex.Message;
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    private static async Task<List<RefItem>> FetchCatalogAsync(bool forceReload = false)
    {
        // Runs the whole check-fetch-store sequence under the lock and releases it in finally,
        // even when the fetch throws.
        await CacheLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Cache hit returns the same list object for every caller; forceReload bypasses it.
            if (_cache != null && !forceReload)
                return _cache;

            List<RefItem> list = new();
            // Without a token the server is not called and the local JSON file is used instead.
            var token = await AmsAccount.EnsureFreshTokenAsync().ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(token))
            {
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Get, CatalogUrl);
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    using var res = await Http.SendAsync(req).ConfigureAwait(false);
                    var raw = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // An empty body is parsed as "{}" so it fails the checks below rather than
                    // throwing; a non-JSON body throws and is swallowed by the catch, which leads
                    // to the local fallback.
                    using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);
                    var root = doc.RootElement;
                    // Items are read only when the HTTP status is success, "ok" is JSON true and
                    // "items" is an array.
                    if (res.IsSuccessStatusCode
                        && root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True
                        && root.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var el in items.EnumerateArray())
                        {
                            if (el.ValueKind != JsonValueKind.Object)
                                continue;
                            var item = new RefItem
                            {
                                Id = Str(el, "id"),
                                Kind = Str(el, "kind"),
                                Category = Str(el, "category"),
                                GroupKey = Str(el, "groupKey"),
                                Title = Str(el, "title"),
                                Url = Str(el, "url"),
                                Notes = Str(el, "notes"),
                                Status = Str(el, "status")
                            };
                            // An entry is kept if title, URL or group key is non-blank; one
                            // carrying only notes or a category is dropped.
                            if (!string.IsNullOrWhiteSpace(item.Title) || !string.IsNullOrWhiteSpace(item.Url)
                                || !string.IsNullOrWhiteSpace(item.GroupKey))
                            {
                                list.Add(item);
                            }
                        }
                    }
                }
                catch
                {
                    // fallback JSON lokal
                }
            }

            // The local file is used whenever no item survived: no token, a request or parse
            // failure, ok not true, or an empty array.
            if (list.Count == 0)
                list = LoadLocalJson();

            // An empty result is cached too, so later non-forced loads reuse it until MUAT ULANG
            // is pressed.
            _cache = list;
            return list;
        }
        finally
        {
            CacheLock.Release();
        }
    }

    /// <summary>
    /// Reads "config/datasheet_schematic.json" under the app's base directory with the same keep
    /// rule as the server path, but without id or status; a missing file, a missing "items" array
    /// or any exception gives an empty list.
    /// </summary>
    private static List<RefItem> LoadLocalJson()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "config", "datasheet_schematic.json");
            if (!File.Exists(path))
                return new List<RefItem>();

            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (!doc.RootElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
                return new List<RefItem>();

            var list = new List<RefItem>();
            foreach (var el in items.EnumerateArray())
            {
                var item = new RefItem
                {
                    Kind = Str(el, "kind"),
                    Category = Str(el, "category"),
                    GroupKey = Str(el, "groupKey"),
                    Title = Str(el, "title"),
                    Url = Str(el, "url"),
                    Notes = Str(el, "notes")
                };
                if (!string.IsNullOrWhiteSpace(item.Title) || !string.IsNullOrWhiteSpace(item.Url)
                    || !string.IsNullOrWhiteSpace(item.GroupKey))
                {
                    list.Add(item);
                }
            }

            return list;
        }
        catch
        {
            return new List<RefItem>();
        }
    }

    /// <summary>
    /// Returns "" when the property is absent, null or not a string, e.g. "id": 5 gives "", so
    /// parsed RefItem fields are never null.
    /// </summary>
    private static string Str(JsonElement el, string name) =>
        el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";

    private void RebuildTree()
    {
        // Uses the cache when present; before any fetch it builds the bare category nodes.
        RebuildTree(_cache ?? new List<RefItem>());
    }

    private void RebuildTree(List<RefItem> all)
    {
        // Search matches case-insensitive substrings of title, group key, category and notes; the
        // URL is not searched.
        var search = _txtSearch.Text.Trim();

        // Kind is trimmed and compared case-insensitively, so " Datasheet " lands in the datasheet
        // tab.
        IEnumerable<RefItem> filtered = all.Where(x =>
            string.Equals(x.Kind?.Trim(), _kind, StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrWhiteSpace(search))
        {
            filtered = filtered.Where(x =>
                (x.Title?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (x.GroupKey?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (x.Category?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (x.Notes?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        var filteredList = filtered.ToList();

        // BeginUpdate/EndUpdate suspend repainting while all nodes are replaced; EndUpdate sits in
        // finally so the tree is never left frozen.
        _tree.BeginUpdate();
        try
        {
            _tree.Nodes.Clear();
            // The old nodes and their selection are gone, so the preview is cleared and any
            // pending preview load is cancelled.
            ClearPreview(showEmptyHint: true);

            if (_kind == "datasheet")
            {
                foreach (var cat in DatasheetCategories)
                {
                    var items = filteredList
                        .Where(x => MatchCategory(x.Category, cat))
                        .OrderBy(x => x.Title, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // Every category node is shown even when empty; the count appears only when
                    // non-zero, e.g. "SOC (3)".
                    var catNode = _tree.Nodes.Add(cat, items.Count > 0 ? $"{cat} ({items.Count})" : cat);
                    foreach (var item in items)
                        AddItemNode(catNode, item);

                    // Only categories with items are expanded.
                    if (items.Count > 0)
                        catNode.Expand();
                }
            }
            else
            {
                foreach (var cat in SchematicCategories)
                {
                    // Schematic items need an exact category match after trimming.
                    var inCategory = filteredList
                        .Where(x => string.Equals(x.Category?.Trim(), cat, StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    var catNode = _tree.Nodes.Add(cat, inCategory.Count > 0 ? $"{cat} ({inCategory.Count})" : cat);

                    // Grup berdasarkan merek (Android) / type (iPhone)
                    string emptyLabel = string.Equals(cat, "iPhone", StringComparison.OrdinalIgnoreCase)
                        ? "(tanpa type)" : "(tanpa merk)";

                    // Groups by trimmed group key, case-insensitively; blank keys fall under the
                    // placeholder label, and "samsung" and "Samsung" share one node labelled with
                    // whichever spelling came first.
                    var groups = inCategory
                        .GroupBy(x => string.IsNullOrWhiteSpace(x.GroupKey) ? emptyLabel : x.GroupKey.Trim(), StringComparer.OrdinalIgnoreCase)
                        .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);

                    foreach (var group in groups)
                    {
                        var groupNode = catNode.Nodes.Add(group.Key, group.Key);
                        foreach (var item in group.OrderBy(x => x.Title, StringComparer.OrdinalIgnoreCase))
                            AddItemNode(groupNode, item);
                        if (group.Any())
                            groupNode.Expand();
                    }

                    if (inCategory.Count > 0)
                        catNode.Expand();
                }
            }
        }
        finally
        {
            _tree.EndUpdate();
        }
    }

    /// <summary>
    /// A category fits its own bucket by exact match after trimming; "Lainnya" also takes blank and
    /// unlisted categories. "ic power " goes to "IC Power", "IC Audio" and "" go to "Lainnya", and
    /// "SOC" goes only to "SOC".
    /// </summary>
    private static bool MatchCategory(string? category, string bucket)
    {
        var cat = (category ?? "").Trim();
        if (string.Equals(cat, bucket, StringComparison.OrdinalIgnoreCase))
            return true;
        return string.Equals(bucket, "Lainnya", StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrWhiteSpace(cat)
                || !DatasheetCategories.Any(c =>
                    !string.Equals(c, "Lainnya", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(c, cat, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// The Tag links the node to its item, which the AfterSelect handler reads; a blank title shows
    /// a placeholder.
    /// </summary>
    private static void AddItemNode(TreeNode parent, RefItem item)
    {
        string label = string.IsNullOrWhiteSpace(item.Title) ? "(tanpa judul)" : item.Title.Trim();
        var node = parent.Nodes.Add(label, label);
        node.Tag = item;
    }

    // ─── Preview (kolom kanan) ──────────────────────────────────────

    private async Task LoadPreviewAsync(RefItem item)
    {
        // Cancels any earlier preview and bumps the generation so its pending await discards its
        // result.
        CancelPreviewLoad();
        _selected = item;
        // DOWNLOAD follows the new selection at once; it does not wait for the preview.
        UpdateDownloadButton();

        DisposePreviewImage();
        CleanupPreviewTemp();
        _pic.Visible = false;
        _lblPreviewHint.Visible = true;
        _lblPreviewHint.Text = "Memuat pratinjau…";

        var url = (item.Url ?? "").Trim();
        // Blank, relative or non-HTTP URLs get no preview, and UpdateDownloadButton has already
        // left DOWNLOAD disabled for them.
        if (!IsHttpUrl(url))
        {
            _lblPreviewHint.Text = "Item ini belum memiliki file.";
            return;
        }

        var cts = new CancellationTokenSource();
        _previewCts = cts;
        // Captured after CancelPreviewLoad bumped the counter, so any later selection or tree
        // rebuild makes it stale.
        var gen = _previewGeneration;
        var ct = cts.Token;

        try
        {
            var (tempPath, contentType) = await DownloadTempAsync(url, ct).ConfigureAwait(true);
            // A newer selection or a rebuild happened during the download; the temp file belongs
            // to nobody, so it is deleted.
            if (gen != _previewGeneration || ct.IsCancellationRequested)
            {
                TryDelete(tempPath);
                return;
            }

            // Kept so DOWNLOAD can copy it instead of downloading again and so it is deleted on
            // the next clear.
            _previewTempPath = tempPath;

            if (IsImage(tempPath, contentType))
            {
                // Copying into a new Bitmap lets the stream and the decoded image be disposed
                // right away while the PictureBox keeps its own bitmap.
                using var fs = SchematicBoardviewForm.BukaStreamGambar(tempPath);
                using var img = Image.FromStream(fs);
                DisposePreviewImage();
                _pic.Image = new Bitmap(img);
                _pic.Visible = true;
                _lblPreviewHint.Visible = false;
                _lblHint.Text = "Pratinjau: " + (string.IsNullOrWhiteSpace(item.Title) ? "(tanpa judul)" : item.Title.Trim());
                return;
            }

            // PDFs are not rendered; the temp file stays for DOWNLOAD.
            if (IsPdf(tempPath, contentType))
            {
                _lblPreviewHint.Text = "PDF — klik DOWNLOAD untuk menyimpan file.";
                return;
            }

            _lblPreviewHint.Text = "Pratinjau tidak tersedia untuk tipe file ini.\r\nKlik DOWNLOAD untuk menyimpan.";
        }
        catch (OperationCanceledException)
        {
            // digantikan seleksi lain
        }
        catch (Exception)
        {
            // A failure from a replaced selection must not overwrite the hint of the newer one.
            if (gen != _previewGeneration)
                return;
            _lblPreviewHint.Text = "Gagal memuat pratinjau.\r\nKlik DOWNLOAD untuk mencoba unduh file.";
        }
    }

    // ─── Download ────────────────────────────────────────────────────

    private async void BtnDownload_Click(object? sender, EventArgs e)
    {
        // The busy flag blocks repeat clicks while a save runs; the button is also disabled
        // through UpdateDownloadButton.
        if (_downloadBusy)
            return;

        var item = _selected;
        var url = (item?.Url ?? "").Trim();
        // Only items with an http or https URL can be saved.
        if (item == null || !IsHttpUrl(url))
        {
            AmsNotify.Show("Pilih item yang memiliki file.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dlg = new SaveFileDialog
        {
            Title = "Simpan " + _kind,
            FileName = SuggestFileName(item),
            Filter = "Semua file (*.*)|*.*",
            OverwritePrompt = true
        };
        try
        {
            // Opens the dialog in the user's Downloads folder when it exists; any error leaves the
            // dialog's default folder.
            var downloads = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (Directory.Exists(downloads))
                dlg.InitialDirectory = downloads;
        }
        catch
        {
            // default dialog
        }

        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;

        _downloadBusy = true;
        UpdateDownloadButton();

        try
        {
            UseWaitCursor = true;
            _lblHint.Text = "Mengunduh file…";

            // Reuses the preview's temp file when it exists and the selected item's URL still
            // equals this URL (case-insensitive).
            if (!string.IsNullOrWhiteSpace(_previewTempPath) && File.Exists(_previewTempPath)
                && string.Equals(_selected?.Url?.Trim(), url, StringComparison.OrdinalIgnoreCase))
            {
                // The copy runs on a pool thread so the UI stays responsive, and overwrites
                // because the dialog already confirmed.
                await Task.Run(() => File.Copy(_previewTempPath, dlg.FileName, overwrite: true)).ConfigureAwait(true);
            }
            else
            {
                // Otherwise streams the body straight to the chosen file; a failing status throws
                // into the catch below.
                using var res = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(true);
                res.EnsureSuccessStatusCode();
                using var remote = await res.Content.ReadAsStreamAsync().ConfigureAwait(true);
                using var local = new FileStream(dlg.FileName, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
                await remote.CopyToAsync(local).ConfigureAwait(true);
            }

            _lblHint.Text = "Unduhan selesai: " + Path.GetFileName(dlg.FileName);
            AmsNotify.Show("File disimpan ke:\n" + dlg.FileName, "Download", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            _lblHint.Text = "Gagal mengunduh file.";
            AmsNotify.Show("Gagal mengunduh:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
            // Busy flag and button state are reset whether the save succeeded or failed.
            _downloadBusy = false;
            UpdateDownloadButton();
        }
    }

    // ─── Boardview ───────────────────────────────────────────────────

    private void OpenLocalDatasheet()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Buka datasheet lokal",
            Filter = "Datasheet|*.pdf;*.jpg;*.jpeg;*.png;*.webp;*.bmp|Semua file|*.*"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;

        // When the external viewer exists and opens the file, nothing else happens; otherwise the
        // built-in window is used.
        if (SbrLauncher.FindExe() != null && SbrLauncher.Open(FindForm(), new[] { dlg.FileName }))
            return;

        // Reuses or creates the datasheet-mode window; errors while loading the file into it are
        // ignored.
        _dsForm = OpenLocalBoardview(FindForm(), _dsForm, datasheetMode: true);
        try { _dsForm?.LoadSchematicFile(dlg.FileName); } catch { }
    }

    private void OpenSchematicBoardview()
    {
        var owner = FindForm();
        // Local copy that the first button updates; it is written back to _sbvForm after the
        // dialog closes.
        var current = _sbvForm;
        using var choice = new Form
        {
            Text = "SCHEMATIC & BOARDVIEW",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(420, 210),
            Font = new Font("Segoe UI", 9F)
        };
        choice.Controls.Add(new Label
        {
            AutoSize = false,
            Location = new Point(16, 14),
            Size = new Size(388, 56),
            Text = "Bisa dibuka bersamaan (file lokal dan Borneo). Klik satu atau keduanya:"
        });
        var btnLocal = new Button
        {
            Text = "File lokal di PC",
            Size = new Size(180, 36),
            Location = new Point(16, 78),
            Font = new Font("Segoe UI", 9F, FontStyle.Bold)
        };
        var btnBorneo = new Button
        {
            Text = "Borneo Schematics",
            Size = new Size(180, 36),
            Location = new Point(224, 78),
            Font = new Font("Segoe UI", 9F, FontStyle.Bold)
        };
        var btnDone = new Button
        {
            Text = "Selesai",
            Size = new Size(120, 32),
            Location = new Point(150, 132),
            DialogResult = DialogResult.OK
        };

        // Each click reuses the open window when there is one instead of opening another.
        btnLocal.Click += (_, _) => current = OpenLocalBoardview(owner, current);
        btnBorneo.Click += (_, _) =>
            BorneoSchematicsLauncher.TryLaunch(owner, null, null, null, "VOLTAGES", null, true, null, false, false, null);

        choice.Controls.Add(btnLocal);
        choice.Controls.Add(btnBorneo);
        choice.Controls.Add(btnDone);
        // Enter and Esc both close the dialog through the "Selesai" button.
        choice.AcceptButton = btnDone;
        choice.CancelButton = btnDone;

        if (owner == null)
            choice.ShowDialog();
        else
            choice.ShowDialog(owner);

        // Stores the window opened during the dialog so the next call can bring it back.
        _sbvForm = current;
    }

    private static void OpenWuXinJi(IWin32Window? owner)
    {
        string? merk = null, type = null;
        try { var r = AmsNota.CurrentRecord; merk = r?.Merk; type = r?.Type; } catch { }
        WuXinJiLauncher.TryLaunch(owner, merk, type);
    }

    private static SchematicBoardviewForm? OpenLocalBoardview(IWin32Window? owner, SchematicBoardviewForm? openForm, bool datasheetMode = false)
    {
        try
        {
            // When the external viewer exists it is started with no files and the given form is
            // returned unchanged.
            if (SbrLauncher.FindExe() != null)
            {
                SbrLauncher.Open(owner, Array.Empty<string>());
                return openForm;
            }

            // An open window is restored if minimized and brought to front instead of creating a
            // second one.
            if (openForm != null && !openForm.IsDisposed)
            {
                if (openForm.WindowState == FormWindowState.Minimized)
                    openForm.WindowState = FormWindowState.Normal;
                openForm.Activate();
                return openForm;
            }

            // The new window has no owner and shows in the taskbar, so it can be minimized and
            // used on its own.
            var form = new SchematicBoardviewForm(null, null, null, null, false, datasheetMode)
            {
                ShowInTaskbar = true,
                Owner = null,
                MinimizeBox = true
            };
            form.Show();
            return form;
        }
        catch (Exception ex)
        {
            AmsNotify.Show(owner, "Gagal membuka Schematic & Boardview:\n" + ex.Message,
                "Schematic & Boardview", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // On failure the previous form is returned so the caller's stored reference is kept.
            return openForm;
        }
    }

    // ─── Helpers ─────────────────────────────────────────────────────

    private void UpdateDownloadButton()
    {
        // Enabled only when no save is running and the selected item has an http or https URL.
        _btnDownload.Enabled = !_downloadBusy && _selected != null && IsHttpUrl((_selected.Url ?? "").Trim());
    }

    private void ClearPreview(bool showEmptyHint)
    {
        // Cancels any pending preview, drops the selection, then frees the image and temp file.
        CancelPreviewLoad();
        _selected = null;
        DisposePreviewImage();
        CleanupPreviewTemp();
        _pic.Visible = false;
        _lblPreviewHint.Visible = true;
        _lblPreviewHint.Text = showEmptyHint ? "Pilih item di daftar kiri" : "";
        UpdateDownloadButton();
    }

    private void CancelPreviewLoad()
    {
        // Cancel and Dispose errors are ignored; the generation is bumped even when nothing is
        // pending, so every in-flight continuation sees a mismatch.
        try { _previewCts?.Cancel(); } catch { }
        try { _previewCts?.Dispose(); } catch { }
        _previewCts = null;
        _previewGeneration++;
    }

    private void DisposePreviewImage()
    {
        // The image is detached before disposal so the PictureBox never paints a disposed image.
        var old = _pic.Image;
        _pic.Image = null;
        old?.Dispose();
    }

    private void CleanupPreviewTemp()
    {
        var path = _previewTempPath;
        // The field is cleared before deleting, so the path cannot be reused after this call.
        _previewTempPath = null;
        TryDelete(path);
    }

    private static void TryDelete(string? path)
    {
        // Blank paths, missing files and delete errors are all ignored.
        if (string.IsNullOrWhiteSpace(path))
            return;
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch { }
    }

    /// <summary>
    /// Streams the URL into a new temp file named "ams-ref-" plus 32 hex digits plus a guessed
    /// extension; the token reaches every step, and a failing status throws before any file is
    /// created.
    /// </summary>
    private static async Task<(string TempPath, string? ContentType)> DownloadTempAsync(string url, CancellationToken ct)
    {
        using var res = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        res.EnsureSuccessStatusCode();
        var contentType = res.Content.Headers.ContentType?.MediaType;
        // The extension lets IsImage and IsPdf fall back on the file name when the content type is
        // missing.
        var ext = GuessExt(url, contentType);
        var tempPath = Path.Combine(Path.GetTempPath(), "ams-ref-" + Guid.NewGuid().ToString("N") + ext);
        using var remote = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var local = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
        await remote.CopyToAsync(local, ct).ConfigureAwait(false);
        return (tempPath, contentType);
    }

    /// <summary>
    /// Takes the URL path's extension if it is at most 8 characters including the dot, else maps
    /// the content type: "…/b.pdf?x=1" gives ".pdf", "…/file" with image/png gives ".png", and
    /// anything unknown gives ".bin".
    /// </summary>
    private static string GuessExt(string url, string? contentType)
    {
        try
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var u))
            {
                var ext = Path.GetExtension(u.LocalPath);
                if (!string.IsNullOrWhiteSpace(ext) && ext.Length <= 8)
                    return ext;
            }
        }
        catch { }

        var ct = (contentType ?? "").ToLowerInvariant();
        if (ct.Contains("png")) return ".png";
        if (ct.Contains("jpeg") || ct.Contains("jpg")) return ".jpg";
        if (ct.Contains("gif")) return ".gif";
        if (ct.Contains("webp")) return ".webp";
        if (ct.Contains("bmp")) return ".bmp";
        if (ct.Contains("pdf")) return ".pdf";
        return ".bin";
    }

    /// <summary>
    /// True for any "image/" content type, or for a known image extension when the type says
    /// otherwise or is absent.
    /// </summary>
    private static bool IsImage(string path, string? contentType)
    {
        if ((contentType ?? "").ToLowerInvariant().StartsWith("image/", StringComparison.Ordinal))
            return true;
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".webp";
    }

    private static bool IsPdf(string path, string? contentType)
    {
        // True when the content type mentions pdf or the file ends in ".pdf".
        if ((contentType ?? "").ToLowerInvariant().Contains("pdf"))
            return true;
        return string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsHttpUrl(string url) =>
        url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
        || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Prefers the file name in the URL path; without one it uses the title, then the group key,
    /// then "referensi", plus ".bin". Title "MT6765 / pinout" with a URL ending in "/" gives
    /// "MT6765 _ pinout.bin".
    /// </summary>
    private static string SuggestFileName(RefItem item)
    {
        try
        {
            var url = (item.Url ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url, UriKind.Absolute, out var u))
            {
                var name = Path.GetFileName(u.LocalPath);
                if (!string.IsNullOrWhiteSpace(name))
                    return Sanitize(name);
            }
        }
        catch { }

        var baseName = !string.IsNullOrWhiteSpace(item.Title) ? item.Title.Trim()
            : !string.IsNullOrWhiteSpace(item.GroupKey) ? item.GroupKey.Trim()
            : "referensi";
        return Sanitize(baseName) + ".bin";
    }

    /// <summary>
    /// Replaces each invalid file-name character with '_' and trims spaces and dots; a name left
    /// empty, such as "...", becomes "download.bin".
    /// </summary>
    private static string Sanitize(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        name = name.Trim().Trim('.');
        return string.IsNullOrWhiteSpace(name) ? "download.bin" : name;
    }

    /// <summary>
    /// One catalog entry; fields filled through Str hold "" rather than null, and only server
    /// entries carry Id and Status.
    /// </summary>
    private sealed class RefItem
    {
        public string? Id;
        public string? Kind;
        public string? Category;
        public string? GroupKey;
        public string? Title;
        public string? Url;
        public string? Notes;
        public string? Status;
    }
}
