/*
 * Renders the preview of the selected slice. Parameters and the slice choice are read on the UI
 * thread, decoding, segmentation and bitmap building run on a worker, and the frozen bitmap is
 * shown back on the UI thread. Each new request cancels the previous token, and _renderGate is
 * awaited before the worker stage and released after it. Two helpers build a red-tinted overlay
 * and repack row-padded gray buffers into packed w*h arrays.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace _3D_Viewer_V2
{
    public partial class StlExportWizardWindow : Window
    {
        private async Task RenderSlicePreviewAsync()
        {
            if (_files == null || _files.Length == 0)
                return;

            // cancel previous
            try { _renderCts?.Cancel(); } catch { }
            // Each call stores its own source in _renderCts, so the next call cancels this one and
            // a superseded render drops its result.
            var cts = new CancellationTokenSource();
            _renderCts = cts;
            var token = cts.Token;

            // capture params on UI
            ProcParams p;
            int mode;
            int idx;
            string path;
            try
            {
                // Inside the try, any control read that throws clears the busy label and returns
                // without rendering.
                if (_isBusy)
                    return;

                lblBusy.Content = "Rendering…";

                p = CaptureParamsOnUi();
                // The slider is 1-based; idx is the 0-based file index, clamped into range.
                idx = Clamp((int)Math.Round(sldSlice.Value) - 1, 0, _files.Length - 1);
                path = _files[idx];
                mode = cmbPreviewMode.SelectedIndex;
                // With no preview mode selected, the overlay view (2) is used: the slice with its mask.
                if (mode < 0) mode = 2;
            }
            catch
            {
                lblBusy.Content = "";
                return;
            }

            // ConfigureAwait(true) brings the code after each await back to the UI thread, where
            // imgPreview and the labels may be set.
            await _renderGate.WaitAsync().ConfigureAwait(true);
            try
            {
                (BitmapSource preview, int outW, int outH, string fileName, bool ok, string err) =
                    await Task.Run(() =>
                    {
                        token.ThrowIfCancellationRequested();

                        var decoded = DecodeGrayRobust(path, p.Scale01);
                        decoded.gray = EnsureContiguousGray(decoded.gray, decoded.w, decoded.h);
                        var gray = decoded.gray;
                        var w = decoded.w;
                        var h = decoded.h;

                        if (gray == null || w <= 0 || h <= 0)
                            return (null, 0, 0, Path.GetFileName(path), false, "Decode failed");

                        // Only the cutaway view (mode 5) processes with the captured parameters
                        // unchanged; every other view uses those from
                        // MakeSegmentationPreviewParams.
                        ProcParams pp = (mode == 5) ? p : MakeSegmentationPreviewParams(p);

                        var res = ProcessSlice(gray, w, h, pp);

                        BitmapSource bmp;
                        if (mode == 0)
                        {
                            bmp = BitmapSource.Create(
                                res.OutW, res.OutH, 96, 96,
                                System.Windows.Media.PixelFormats.Gray8, null,
                                res.WlGray, res.OutW);
                        }
                        else if (mode == 1)
                        {
                            bmp = BitmapSource.Create(
                                res.OutW, res.OutH, 96, 96,
                                System.Windows.Media.PixelFormats.Gray8, null,
                                res.Mask255, res.OutW);
                        }
                        else if (mode == 3)
                        {
                            // If the edge or Sobel data is null, a zero buffer of the output size
                            // is shown, which appears as a black image.
                            var e = res.Edges255 ?? new byte[res.OutW * res.OutH];
                            bmp = BitmapSource.Create(
                                res.OutW, res.OutH, 96, 96,
                                System.Windows.Media.PixelFormats.Gray8, null,
                                e, res.OutW);
                        }
                        else if (mode == 4)
                        {
                            var s = res.Sobel255 ?? new byte[res.OutW * res.OutH];
                            bmp = BitmapSource.Create(
                                res.OutW, res.OutH, 96, 96,
                                System.Windows.Media.PixelFormats.Gray8, null,
                                s, res.OutW);
                        }
                        else if (mode == 5)
                        {
                            // CUTAWAY preview
                            var merged = (byte[])res.Mask255.Clone();

                            // The detail pass runs only when cutaway, detail preservation and a
                            // band above 0.01 percent are all set. It segments the same gray slice
                            // again with the detail parameters and passes that mask with the
                            // copied normal mask to the band helper.
                            if (p.CutawayEnabled && p.CutawayPreserveDetail && p.CutawayDetailPct > 0.01)
                            {
                                var pDetail = MakeCutawayDetailParams(p);
                                var resDetail = ProcessSlice(gray, w, h, pDetail);
                                var detail = resDetail.Mask255;

                                ApplyDetailBandToSliceMaskInPlace(merged, detail, res.OutW, res.OutH, idx, _files.Length, p);
                            }

                            // Then clip the preview mask by occupied bounds
                            ApplyCutawayToSliceByOccupiedBoundsInPlace(
                                merged,
                                res.OutW, res.OutH,
                                idx, _files.Length,
                                p);

                            bmp = BitmapSource.Create(
                                res.OutW, res.OutH, 96, 96,
                                System.Windows.Media.PixelFormats.Gray8, null,
                                merged, res.OutW);
                        }
                        else
                        {
                            bmp = MakeOverlay(res.WlGray, res.Mask255, res.OutW, res.OutH);
                        }

                        // Freezing lets the bitmap made on the worker thread be used on the UI
                        // thread; WPF rejects an unfrozen one there.
                        bmp.Freeze();
                        return (bmp, res.OutW, res.OutH, Path.GetFileName(path), true, (string)null);
                    }, token).ConfigureAwait(true);

                // A request cancelled while the worker ran discards its result, so it cannot
                // overwrite a newer preview.
                if (token.IsCancellationRequested) return;

                if (!ok || preview == null)
                {
                    imgPreview.Source = null;
                    txtStatus.Text = "Preview: " + (err ?? "failed");
                    return;
                }

                imgPreview.Source = preview;
                lblSliceIndex.Content = $"{idx + 1} / {_files.Length}";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                imgPreview.Source = null;
                txtStatus.Text = "Preview error: " + ex.Message;
            }
            finally
            {
                lblBusy.Content = "";
                // The gate is released on every path that acquired it, including cancellation and
                // errors; the early returns above come before the wait and release nothing.
                _renderGate.Release();
            }
        }

        /// <summary>
        /// Puts the gray value in all three color channels with full alpha, and raises red by 90
        /// (capped at 255) where the mask is non-zero. Example: gray 100 under the mask gives
        /// B=100, G=100, R=190; gray 200 gives R=255.
        /// </summary>
        private static BitmapSource MakeOverlay(byte[] gray, byte[] mask, int w, int h)
        {
            var bgra = new byte[w * h * 4];
            for (int i = 0, j = 0; i < gray.Length; i++, j += 4)
            {
                byte g = gray[i];
                bgra[j] = g;
                bgra[j + 1] = g;
                bgra[j + 2] = g;
                bgra[j + 3] = 255;

                if (mask[i] != 0)
                {
                    int r = bgra[j + 2] + 90;
                    bgra[j + 2] = (byte)(r > 255 ? 255 : r);
                }
            }

            return BitmapSource.Create(
                w, h, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null,
                bgra, w * 4);
        }

        /// <summary>
        /// A buffer of exactly w*h bytes is returned as is. Otherwise its length must split into h
        /// rows of at least w bytes each, and those padded rows are repacked. Example: w=10, h=4
        /// and 48 bytes give a stride of 12, and the first 10 bytes of each row are copied. Any
        /// other length returns null.
        /// </summary>
        private static byte[] EnsureContiguousGray(byte[] gray, int w, int h)
        {
            if (gray == null) return null;
            if (w <= 0 || h <= 0) return null;

            // checked makes an overflowing w*h throw OverflowException instead of wrapping to a
            // wrong size.
            int expected = checked(w * h);
            if (gray.Length == expected) return gray;
            if (gray.Length % h != 0) return null;

            int stride = gray.Length / h;
            if (stride < w) return null;

            var packed = new byte[expected];
            for (int y = 0; y < h; y++)
                Buffer.BlockCopy(gray, y * stride, packed, y * w, w);
            return packed;
        }
    }
}
