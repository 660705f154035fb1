/*
 * Builds the right-click menus for image frames and runs their commands: layout, cropping, face
 * fitting, rotation, colour looks, frame decoration, stacking order, clipboard and removal. Every
 * item created through Item sends its click through RunImageAction, which redraws the frame,
 * restarts the undo timer and returns focus to View. Look copy and paste keeps a single LookClip
 * in _lookClip: CopyLook writes it, and PasteLook merges it into the target frames. Before/after
 * comparison runs through SetCompare, which the side panel and selection changes also drive. The
 * print-preview handler passes only pages with content to the dialog, then prints one page or all
 * of them depending on its result.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Caldaren.Core;
using Microsoft.Win32;

namespace Caldaren.App;

public partial class MainWindow : Window, IPrintHost, IUpdateHost
{
    /// <summary>Näyttää kuvakehyksen valikon hiiren kohdalla; asettelutilassa useasta valitusta kuvasta näytetään ryhmän valikko.</summary>
    private void ShowImageMenu(Frame frame)
    {
        // The menu opens at the mouse pointer over View. Group commands replace the per-image menu
        // only in free layout with two or more frames selected; a single selection, or any
        // selection in cell layout, gets the menu for the clicked frame.
        ContextMenu menu = new ContextMenu { PlacementTarget = View, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
        if (_document.IsFree && View.SelectionCount > 1)
        {
            BuildGroupMenu(menu);
        }
        else
        {
            BuildImageMenu(menu, frame);
        }

        menu.IsOpen = true;
    }

    /// <summary>
    /// Makes one menu item. A null check leaves the item non-checkable, while true or false makes
    /// it checkable and shows that state; the tick only mirrors the frame at build time, because
    /// the menu is rebuilt on every open.
    /// </summary>
    private MenuItem Item(string header, Action action, bool enabled = true, bool? check = null, string? gesture = null)
    {
        MenuItem item = new MenuItem();
        item.Header = header;
        item.IsEnabled = enabled;
        item.InputGestureText = gesture;
        if (check != null)
        {
            item.IsCheckable = true;
            item.IsChecked = check.Value;
        }

        // Every item runs its action through RunImageAction, so no action needs its own redraw or
        // undo bookkeeping.
        item.Click += delegate
        {
            RunImageAction(action);
        };
        return item;
    }

    /// <summary>
    /// The order matters: the model changes first, then the redraw and undo-timer restart see the
    /// new state, and finally keyboard focus returns to the canvas from the menu.
    /// </summary>
    private void RunImageAction(Action action)
    {
        action();
        RefreshFrame();
        RestartUndoTimer();
        View.Focus();
    }

    /// <summary>
    /// Menu contents depend on the frame: a shape frame gets only the shape menu, and an empty
    /// frame gets only paste (plus removal if it is a slot). Everything else needs an image.
    /// </summary>
    private void BuildImageMenu(ContextMenu menu, Frame frame)
    {
        bool free = _document.IsFree;
        bool hasImage = frame.Image != null;
        ItemCollection items = menu.Items;
        if (frame.Shape != null)
        {
            BuildShapeMenu(items, frame);
            return;
        }

        if (!hasImage)
        {
            items.Add(Item("Liitä", Paste, CanPaste, null, "Ctrl+V"));
            if (frame.Slot)
            {
                items.Add(Item("Poista kuvapaikka", RemoveSelected, true, null, null));
            }

            return;
        }

        items.Add(Item("Kuuluu pohjaan (esim. logo)", delegate
        {
            frame.Fixed = !frame.Fixed;
        }, true, frame.Fixed));
        MenuItem size = new MenuItem { Header = "Koko ja kohta" };
        size.Items.Add(Item("Täytä ruutu", delegate
        {
            SetFit(frame, FitMode.Fill);
        }, true, frame.Fit == FitMode.Fill));
        size.Items.Add(Item("Sovita ruutuun", delegate
        {
            SetFit(frame, FitMode.Fit);
        }, true, frame.Fit == FitMode.Fit));
        size.Items.Add(Item("Venytä ruutuun (kuvasuhde ei säily)", delegate
        {
            SetFit(frame, FitMode.Stretch);
        }, true, frame.Fit == FitMode.Stretch));
        size.Items.Add(Item("Palauta koko ja kohta", delegate
        {
            _document.ResetPlacement(frame);
        }));
        size.Items.Add(new Separator());
        // The sheet-level size and alignment commands below move the frame rectangle itself, so
        // they are disabled in cell layout and on locked frames.
        size.Items.Add(Item("Täytä caldaren", delegate
        {
            FillSheet(frame);
        }, free && !frame.Locked));
        size.Items.Add(Item("Sovita arkille", delegate
        {
            FitSheet(frame);
        }, free && !frame.Locked));
        size.Items.Add(Item($"Alkuperäinen koko ({OriginalSizeDpi:0} dpi)", delegate
        {
            OriginalSize(frame);
        }, free && !frame.Locked));
        size.Items.Add(new Separator());
        size.Items.Add(Item("Keskitä arkille", delegate
        {
            AlignFrame(frame, center: true);
        }, free && !frame.Locked));
        size.Items.Add(Item("Tasaa vasemmalle", delegate
        {
            AlignFrame(frame, left: true);
        }, free && !frame.Locked));
        size.Items.Add(Item("Tasaa oikealle", delegate
        {
            AlignFrame(frame, right: true);
        }, free && !frame.Locked));
        size.Items.Add(Item("Tasaa ylös", delegate
        {
            AlignFrame(frame, top: true);
        }, free && !frame.Locked));
        size.Items.Add(Item("Tasaa alas", delegate
        {
            AlignFrame(frame, bottom: true);
        }, free && !frame.Locked));
        items.Add(size);
        items.Add(Item("Rajaa kuva…", delegate
        {
            CropFrame(frame);
        }));
        if (!frame.Crop.IsFull)
        {
            items.Add(Item("Poista rajaus", delegate
            {
                ClearCrop(frame);
            }));
        }

        items.Add(UpscaleMenu(frame));
        items.Add(Item("Poista tausta…", delegate
        {
            RemoveBackground(frame);
        }, _loading == null));
        MenuItem faces = new MenuItem { Header = "Kasvot" };
        // Enabled only while _loading is null, and then only if the frame already counts as a
        // passport frame or can be moved freely (free layout and unlocked).
        faces.Items.Add(Item("Sovita kasvot passikuvaan (36 × 47 mm)", delegate
        {
            FitPassport(frame);
        }, _loading == null && (IsPassportFrame(frame) || (free && !frame.Locked))));
        faces.Items.Add(Item("Keskitä kasvot ruutuun", delegate
        {
            CenterFaces(new Frame[1] { frame });
        }, _loading == null));
        faces.Items.Add(Item("Keskitä kasvot kaikissa arkin kuvissa", delegate
        {
            CenterFaces(_document.Frames.ToArray());
        }, _loading == null));
        items.Add(faces);
        MenuItem flip = new MenuItem { Header = "Käännä ja peilaa" };
        flip.Items.Add(Item("Peilaa vaakasuunnassa", delegate
        {
            frame.FlipH = !frame.FlipH;
        }, true, frame.FlipH));
        flip.Items.Add(Item("Peilaa pystysuunnassa", delegate
        {
            frame.FlipV = !frame.FlipV;
        }, true, frame.FlipV));
        flip.Items.Add(new Separator());
        flip.Items.Add(Item("Käännä 90° vasemmalle", delegate
        {
            // Three quarter turns clockwise equal one turn to the left; Turn receives the count of
            // clockwise quarter turns.
            Turn(frame, 3);
        }));
        flip.Items.Add(Item("Käännä 90° oikealle", delegate
        {
            Turn(frame, 1);
        }));
        flip.Items.Add(Item("Käännä 180°", delegate
        {
            Turn(frame, 2);
        }));
        items.Add(flip);
        MenuItem colors = new MenuItem { Header = "Värit" };
        colors.Items.Add(Item("Automaattinen parannus", delegate
        {
            AutoEnhanceFrame(frame);
        }));
        colors.Items.Add(Item("Terävöinti", delegate
        {
            // Sharpening toggles between 0 and a fixed 0.5, so any other existing amount is
            // cleared by one click.
            frame.Look = frame.Look with
            {
                Sharpen = ((frame.Look.Sharpen > 0.0) ? 0.0 : 0.5)
            };
        }, true, frame.Look.Sharpen > 0.0));
        colors.Items.Add(Item("Korjaa punasilmäisyys", delegate
        {
            frame.Look = frame.Look with
            {
                RedEye = !frame.Look.RedEye
            };
        }, true, frame.Look.RedEye));
        colors.Items.Add(new Separator());
        colors.Items.Add(Item("Negatiivi", delegate
        {
            frame.Look = frame.Look with
            {
                Negative = !frame.Look.Negative
            };
        }, true, frame.Look.Negative));
        colors.Items.Add(Item("Mustavalko", delegate
        {
            // This is not a toggle: it forces saturation to 0 and clears sepia, and clicking it
            // again leaves the image greyscale. The tick requires both conditions.
            frame.Look = frame.Look with
            {
                Saturation = 0.0,
                Sepia = false
            };
        }, true, frame.Look.Saturation == 0.0 && !frame.Look.Sepia));
        colors.Items.Add(Item("Seepia", delegate
        {
            frame.Look = frame.Look with
            {
                Sepia = !frame.Look.Sepia
            };
        }, true, frame.Look.Sepia));
        // Enabled only when stripping the colour adjustments would change the look, that is, when
        // at least one adjustment is set.
        colors.Items.Add(Item("Nollaa kuvan säädöt", delegate
        {
            frame.Look = frame.Look.WithoutColorAdjustments();
        }, !frame.Look.WithoutColorAdjustments().Equals(frame.Look)));
        colors.Items.Add(new Separator());
        colors.Items.Add(Item("Näytä alkuperäinen (vertailu)", delegate
        {
            // Compare mode is enabled only when the look changes pixels; clicking again while
            // comparing ends it.
            SetCompare(View.IsComparing ? null : TargetsFor(frame));
        }, frame.Look.ChangesPixels, View.IsComparing));
        colors.Items.Add(Item("Käytä säätöjä kaikkiin arkin kuviin", delegate
        {
            ApplyLookToPage(frame.Look);
        }));
        items.Add(colors);
        MenuItem style = new MenuItem { Header = "Tyyli" };
        ArtStyle[] all = ArtStyles.All;
        for (int i = 0; i < all.Length; i++)
        {
            // The element is copied into a per-iteration local so that each lambda captures its
            // own style and not the shared loop index.
            ArtStyle artStyle = all[i];
            style.Items.Add(Item(ArtStyles.Name(artStyle), delegate
            {
                // Choosing the style that is already active leaves the look unchanged instead of
                // applying the style again.
                frame.Look = ((frame.Look.Style == artStyle) ? frame.Look : ArtStyles.WithStyle(frame.Look, artStyle));
            }, true, frame.Look.Style == artStyle));
        }

        items.Add(style);
        // Targets are passed as a function so the selection is resolved when an item is clicked,
        // not when the menu is built.
        items.Add(LookTransferMenu(frame, delegate
        {
            return TargetsFor(frame);
        }));
        MenuItem decor = new MenuItem { Header = "Kehys ja varjo" };
        // The decoration items derive from this snapshot of the look taken when the menu opens.
        // Each click replaces only the fields it names and keeps the rest of the snapshot.
        ImageLook look = frame.Look;
        decor.Items.Add(Item("Polaroid-kehys", delegate
        {
            frame.Look = look.AsPolaroid();
        }));
        decor.Items.Add(Item("Passepartout 6 mm", delegate
        {
            frame.Look = look with
            {
                MatMm = 6.0,
                MatBottomMm = 0.0,
                MatColor = uint.MaxValue
            };
        }));
        decor.Items.Add(Item("Varjo", delegate
        {
            frame.Look = look with
            {
                ShadowMm = ((look.ShadowMm > 0.0) ? 0 : 3)
            };
        }, true, look.ShadowMm > 0.0));
        decor.Items.Add(Item("Poista kehys", delegate
        {
            frame.Look = look with
            {
                MatMm = 0.0,
                MatBottomMm = 0.0
            };
        }, look.HasMat));
        items.Add(decor);
        if (free)
        {
            // The enabled states treat the end of _document.Frames as the front of the stack: the
            // last frame cannot go further forward and the first cannot go further back.
            int index = _document.Frames.IndexOf(frame);
            MenuItem order = new MenuItem { Header = "Järjestys" };
            order.Items.Add(Item("Tuo eteen", delegate
            {
                MoveSelectedInStack(front: true);
            }, index < _document.Frames.Count - 1));
            order.Items.Add(Item("Vie taakse", delegate
            {
                MoveSelectedInStack(front: false);
            }, index > 0));
            items.Add(order);
        }

        items.Add(new Separator());
        items.Add(Item("Kopioi", CopySelected, true, null, "Ctrl+C"));
        items.Add(Item("Liitä", Paste, CanPaste, null, "Ctrl+V"));
        items.Add(Item("Monista", delegate
        {
            // The clone is placed as a free item in free layout, or into a cell otherwise, the
            // same way as a paste.
            Frame clone = frame.Clone();
            if (free)
            {
                PasteFree(clone);
            }
            else
            {
                PasteToCell(clone);
            }
        }));
        items.Add(new Separator());
        items.Add(Item("Vaihda kuva…", delegate
        {
            ReplaceImage(frame);
        }));
        items.Add(Item("Avaa kuvan kansio", delegate
        {
            OpenImageFolder(frame);
        }));
        if (free)
        {
            items.Add(Item("Lukitse paikalleen", delegate
            {
                frame.Locked = !frame.Locked;
            }, true, frame.Locked));
        }

        items.Add(new Separator());
        items.Add(Item(free ? "Poista arkilta" : "Poista kuva ruudusta", RemoveSelected, true, null, "Del"));
    }

    /// <summary>
    /// Gives every frame on the current page that has an image the same look value; empty frames
    /// are skipped.
    /// </summary>
    private void ApplyLookToPage(ImageLook look)
    {
        foreach (Frame target in from f in _document.Frames
                                 where f.Image != null
                                 select f)
        {
            target.Look = look;
        }

        View.InvalidateVisual();
        SetStatus("Säädöt kopioitu arkin kaikkiin kuviin.");
    }

    /// <summary>
    /// Resetting the crop after the fit mode changes keeps the old crop from being reused under the
    /// new fitting rule.
    /// </summary>
    private static void SetFit(Frame frame, FitMode mode)
    {
        frame.Fit = mode;
        frame.ResetCrop();
    }

    /// <summary>Alue, jolle kuva asetetaan: reunattomalla arkilla koko caldaren, muuten tulostusalue.</summary>
    private RectMm SheetArea
    {
        get
        {
            // On a borderless sheet the whole page is available; otherwise placement stays inside
            // the printable area.
            if (!_document.Borderless)
            {
                return _document.Printable;
            }

            return _document.Page;
        }
    }

    private void FillSheet(Frame frame)
    {
        frame.Rect = SheetArea;
        SetFit(frame, FitMode.Fill);
    }

    /// <summary>
    /// Scales the image uniformly so it fits the sheet area, then centres it. For example, a 200 ×
    /// 287 mm area and a 4000 × 3000 px image give scale = min(0.05, 0.0957) = 0.05, so the frame
    /// is 200 × 150 mm and is shifted 68.5 mm down. Zero pixel dimensions leave the frame
    /// untouched.
    /// </summary>
    private void FitSheet(Frame frame)
    {
        RectMm area = SheetArea;
        if (frame.ImagePixelWidth != 0 && frame.ImagePixelHeight != 0)
        {
            double scale = Math.Min(area.Width / frame.ImagePixelWidth, area.Height / frame.ImagePixelHeight);
            double width = frame.ImagePixelWidth * scale;
            double height = frame.ImagePixelHeight * scale;
            frame.Rect = new RectMm(area.X + (area.Width - width) / 2.0, area.Y + (area.Height - height) / 2.0, width, height);
            // The frame already has the image's aspect ratio, so Fill shows the whole image
            // without cropping.
            SetFit(frame, FitMode.Fill);
        }
    }

    /// <summary>
    /// Converts pixels to millimetres at OriginalSizeDpi (pixels ÷ dpi × 25.4) and keeps the
    /// frame's centre. For example, 3000 px at 300 dpi gives 254 mm.
    /// </summary>
    private static void OriginalSize(Frame frame)
    {
        if (frame.ImagePixelWidth != 0)
        {
            double width = frame.ImagePixelWidth / OriginalSizeDpi * 25.4;
            double height = frame.ImagePixelHeight / OriginalSizeDpi * 25.4;
            RectMm r = frame.Rect;
            frame.Rect = new RectMm(r.CenterX - width / 2.0, r.CenterY - height / 2.0, width, height);
            SetFit(frame, FitMode.Fill);
        }
    }

    /// <summary>
    /// Each flag is applied in turn, so several flags can combine. Centring measures against the
    /// page, and the edge alignments measure against the printable area.
    /// </summary>
    private void AlignFrame(Frame frame, bool center = false, bool left = false, bool right = false, bool top = false, bool bottom = false)
    {
        RectMm r = frame.Rect;
        RectMm boundary = (center ? _document.Page : _document.Printable);
        if (center)
        {
            // The page is used as the reference here, so the offsets are computed from the page
            // size alone, without adding boundary.X or boundary.Y.
            r = r with { X = (boundary.Width - r.Width) / 2.0 };
            r = r with { Y = (boundary.Height - r.Height) / 2.0 };
        }

        if (left)
        {
            r = r with { X = boundary.X };
        }

        if (right)
        {
            r = r with { X = boundary.Right - r.Width };
        }

        if (top)
        {
            r = r with { Y = boundary.Y };
        }

        if (bottom)
        {
            r = r with { Y = boundary.Bottom - r.Height };
        }

        frame.Rect = r;
    }

    /// <summary>
    /// An odd turn count changes the orientation and is handed to the document. An even count
    /// (180°) only adds to QuarterTurns modulo 4, switches off automatic rotation and clears the
    /// pan.
    /// </summary>
    private void Turn(Frame frame, int turns)
    {
        if (turns % 2 == 1)
        {
            _document.RotateImage(frame, turns);
            return;
        }

        frame.QuarterTurns = (frame.QuarterTurns + turns) % 4;
        frame.AutoRotate = false;
        frame.PanX = (frame.PanY = 0.0);
    }

    private async void ReplaceImage(Frame frame)
    {
        // The filter lists every extension ImageAsset accepts, joined as "*.ext" patterns
        // separated by semicolons.
        string extensions = string.Join(";", ImageAsset.Extensions.Select((string x) => "*" + x));
        OpenFileDialog dialog = new OpenFileDialog
        {
            Filter = $"Kuvat|{extensions}|Kaikki tiedostot|*.*"
        };
        if (dialog.ShowDialog(this) == true)
        {
            List<ImageAsset> assets = await ImportFilesAsync(dialog.FileNames);
            // The import is awaited, so the frame may have been removed in the meantime. The
            // replacement happens only if it is still in the document, and only the first imported
            // asset is used.
            if (assets.Count != 0 && _document.Frames.Contains(frame))
            {
                // Uusi kuva saa kehyksen entiset säädöt, ja sen kierto korjataan kuten tuonnissa.
                ImageLook keep = frame.Look;
                frame.SetImage(assets[0]);
                frame.AutoRotate = true;
                frame.ApplyAutoRotation();
                frame.Look = keep;
                RefreshFrame();
                RestartUndoTimer();
            }
        }
    }

    private void OpenImageFolder(Frame frame)
    {
        ImageAsset? image = frame.Image;
        if (image == null || !File.Exists(image.Path))
        {
            SetStatus("Kuvatiedostoa ei löydy.", warning: true);
            return;
        }

        // Explorer's /select switch opens the folder with the file highlighted; the path is quoted
        // so spaces survive.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + image.Path + "\"")
        {
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Connects the look side panel to the same copy, paste and compare logic as the menu. Any
    /// selection change ends an active comparison, so the original never stays shown for frames
    /// that are no longer selected.
    /// </summary>
    private void InitLookTools()
    {
        _lookPanel.CopyLookRequested += delegate (Frame frame)
        {
            CopyLook(frame);
        };
        _lookPanel.PasteLookRequested += delegate (Frame frame)
        {
            // This path does not go through RunImageAction, so the undo timer is restarted here
            // explicitly.
            PasteLook(TargetsFor(frame), LookParts.All);
            RestartUndoTimer();
        };
        _lookPanel.CompareChanged += delegate (Frame frame, bool on)
        {
            SetCompare(on ? TargetsFor(frame) : null);
        };
        View.SelectionChanged += delegate
        {
            if (View.IsComparing)
            {
                SetCompare(null);
            }
        };
    }

    // ---------------- Värit: liittäminen ----------------

    /// <summary>Johon sivupaneelin muutokset ja liitetyt säädöt kohdistuvat: kaikki valitut, jos valinta sisältää kuvan.</summary>
    private IReadOnlyList<Frame> TargetsFor(Frame? frame)
    {
        IReadOnlyList<Frame> selected = View.SelectedFrames;
        // Returns the whole selection only when several frames are selected and the given frame is
        // among them; otherwise only that frame is returned.
        if (selected.Count > 1 && frame != null && selected.Contains(frame))
        {
            return selected;
        }

        return new Frame[1] { frame! };
    }

    private void CopyLook(Frame frame)
    {
        if (frame.Image == null)
        {
            return;
        }

        // The crop is stored in its oriented form so it can be mapped back onto a target with a
        // different rotation when pasted.
        _lookClip = LookClip.From(frame.Look, frame.OrientedCrop);
        string description = _lookClip.Describe();
        SetStatus((description.Length == 0) ? "Säädöt kopioitu (kuvassa ei ole säätöjä, joten liittäminen palauttaa kuvan alkuperäiseksi)." : ("Säädöt kopioitu: " + description + ". Liitä toiseen kuvaan Ctrl+Shift+V tai kuvan valikosta."));
    }

    private void PasteLook(IReadOnlyList<Frame> targets, LookParts parts)
    {
        LookClip clip = _lookClip;
        if (clip == null)
        {
            SetStatus("Ei kopioituja säätöjä. Kopioi ensin kuvan säädöt (Ctrl+Shift+C).", warning: true);
            return;
        }

        // Frames without an image are skipped; if none remain, nothing changes and a warning is
        // shown.
        List<Frame> images = targets.Where((Frame f) => f.Image != null).ToList();
        if (images.Count == 0)
        {
            SetStatus("Valitse kuva, johon säädöt liitetään.", warning: true);
            return;
        }

        foreach (Frame target in images)
        {
            // LookTransfer.Merge takes only the requested parts from the clip and keeps the rest
            // of the target's own look.
            target.Look = LookTransfer.Merge(target.Look, clip.Look, parts);
            if (parts.HasFlag(LookParts.Crop))
            {
                // The oriented crop is mapped back to each target's QuarterTurns and sanitised, so
                // the same visible area is cut even on images rotated differently.
                target.Crop = clip.Crop.FromOriented(target.QuarterTurns).Sanitized();
                target.ResetCrop();
            }
        }

        RefreshFrame();
        // The status text names the part only for exactly Colors, Decoration or Crop; All and any
        // other combination use the general word for adjustments.
        string what = ((parts == LookParts.Colors) ? "värit" : ((parts == LookParts.Decoration) ? "kehys ja varjo" : ((parts != LookParts.Crop) ? "säädöt" : "rajaus")));
        SetStatus((images.Count == 1) ? ("Liitetty: " + what + ".") : $"Liitetty: {what} {images.Count} kuvaan.");
    }

    private MenuItem LookTransferMenu(Frame source, Func<IReadOnlyList<Frame>> targets)
    {
        MenuItem root = new MenuItem { Header = "Kopioi ja liitä säädöt" };
        // Clipboard state is read once while the menu is built, so the enabled states and the
        // disabled description line describe _lookClip as it was when the menu opened.
        bool hasClip = _lookClip != null;
        root.Items.Add(Item("Kopioi säädöt", delegate
        {
            CopyLook(source);
        }, source.Image != null, null, "Ctrl+Shift+C"));
        root.Items.Add(new Separator());
        string? described = hasClip ? _lookClip!.Describe() : null;
        root.Items.Add(new MenuItem
        {
            Header = (!hasClip) ? "Leikepöydällä ei ole säätöjä" : ("Leikepöydällä: " + (string.IsNullOrEmpty(described) ? "ei säätöjä" : described)),
            IsEnabled = false
        });
        root.Items.Add(Item("Liitä kaikki", delegate
        {
            PasteLook(targets(), LookParts.All);
        }, hasClip, null, "Ctrl+Shift+V"));
        root.Items.Add(Item("Liitä vain värit", delegate
        {
            PasteLook(targets(), LookParts.Colors);
        }, hasClip));
        root.Items.Add(Item("Liitä vain kehys ja varjo", delegate
        {
            PasteLook(targets(), LookParts.Decoration);
        }, hasClip));
        root.Items.Add(Item("Liitä vain rajaus", delegate
        {
            PasteLook(targets(), LookParts.Crop);
        }, hasClip));
        return root;
    }

    // ---------------- Värit: vertailu ----------------

    private void CopyLookShortcut()
    {
        // The shortcut copies from the primary selected frame only, and warns if that frame is
        // missing or empty.
        Frame? frame = View.Selected;
        if (frame != null && frame.Image != null)
        {
            CopyLook(frame);
        }
        else
        {
            SetStatus("Valitse ensin kuva, jonka säädöt kopioidaan.", warning: true);
        }
    }

    private void PasteLookShortcut()
    {
        // A multi-selection takes priority, then the single selected frame. An empty array lets
        // PasteLook show its no-image warning.
        IReadOnlyList<Frame> targets = View.SelectedFrames.Count > 0 ? View.SelectedFrames : (View.Selected == null ? Array.Empty<Frame>() : new Frame[1] { View.Selected });
        RunImageAction(() => PasteLook(targets, LookParts.All));
    }

    private void SetCompare(IReadOnlyList<Frame>? frames)
    {
        // A null or empty list ends comparison; warnings are shown again only if comparison was
        // actually on.
        if (frames == null || frames.Count == 0)
        {
            if (View.IsComparing)
            {
                View.SetCompare(null);
                ShowWarnings();
            }

            return;
        }

        // If no frame's look changes pixels, comparison is not entered, because the original would
        // look identical.
        if (frames.Count(f => f.Look.ChangesPixels) == 0)
        {
            SetStatus("Kuvassa ei ole värisäätöjä, joten alkuperäinen näyttää samalta.");
            return;
        }

        View.SetCompare(frames);
        SetStatus("Näytetään alkuperäinen. Vapauta painike palataksesi säädettyyn kuvaan.");
    }

    private void PrintPreview_Click(object sender, RoutedEventArgs e)
    {
        // Pages without content are left out, so the dialog never gets an empty page.
        List<PageDocument> pages = _pages.Pages.Where(PageSet.HasContent).ToList();
        if (pages.Count == 0)
        {
            SetStatus("Arkilla ei ole vielä kuvia eikä tekstejä.", warning: true);
            return;
        }

        UpdateSetup();
        RefreshAll();
        // If the current page has no content it is missing from the list and IndexOf returns -1,
        // so Max falls back to the first page.
        int start = Math.Max(0, pages.IndexOf(_document));
        PrintPreviewDialog.Result result = PrintPreviewDialog.Show(this, pages, start, _print.Printer?.Name, _print.Setup?.PaperSupported ?? true, Unit, FixPrintArea, _print.Printer != null);
        if (result.Changed)
        {
            RefreshAll();
            RestartUndoTimer();
        }

        // Before printing a single page, the window switches to that page if it is not already
        // shown.
        if (result.Action == PrintPreviewDialog.PreviewAction.PrintCurrent && result.Page != null)
        {
            int index = _pages.Pages.ToList().IndexOf(result.Page);
            if (index >= 0 && !ReferenceEquals(result.Page, _document))
            {
                ShowPage(index);
            }

            PrintPages(new PageDocument[1] { result.Page });
            return;
        }

        if (result.Action == PrintPreviewDialog.PreviewAction.PrintAll)
        {
            // The content filter runs again after the dialog because the dialog may have changed
            // the pages.
            PrintPages(_pages.Pages.Where(PageSet.HasContent).ToList());
        }
    }
}
