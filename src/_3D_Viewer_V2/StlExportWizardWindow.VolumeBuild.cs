/*
 * Turns a stack of image slice files into a binary voxel volume for STL export, runs repair,
 * watertight, cutaway and plinth passes on it, then wraps it with spacing and origin through
 * CreateVtkVolumeFrom01 into ResultVolume. BuildVolumeAsync drives the flow. It picks the slice
 * range, decodes the first slice to learn the output size, and checks a memory budget. It then
 * decodes and processes every sampled slice on a background task, and afterwards calls the static
 * helpers in a fixed order. Every helper shares one flat layout, index z*w*h + y*w + x, with one
 * byte per voxel where 1 means solid. Several helpers compare voxels against exactly 1, so each
 * pass keeps values at 0 or 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Kitware.VTK;
using System.Threading.Tasks;

namespace _3D_Viewer_V2
{
    public partial class StlExportWizardWindow : Window
    {
        /// <summary>
        /// Runs on the UI thread except for the slice loop inside Task.Run, so controls are touched
        /// directly before and after the await. Any exception ends in the catch below. That
        /// includes the size limit, a missing file, or an empty file list, where _files[0] is out
        /// of range. With previewOnly set, Z is limited to a window around CenterZ instead of the
        /// whole chosen range.
        /// </summary>
        private async Task BuildVolumeAsync(ProcParams p, bool previewOnly)
        {
            // Resets the busy label, progress bar and progress text before work starts.
            lblBusy.Content = "Building…";
            pb.Value = 0;
            txtProgress.Text = "";

            // On failure the catch clears the busy label, shows the message and sets ResultVolume
            // to null, so a previous volume is not left behind as if this build had worked.
            try
            {

                // slice range handling
                int rangeStart = Math.Max(0, p.RangeStart1Based - 1);
                // A non-positive end means "through the last file". For example, 100 files with
                // RangeStart1Based 10 and RangeEnd1Based 0 give indices 9 to 99.
                int rangeEnd = (p.RangeEnd1Based <= 0) ? (_files.Length - 1) : (p.RangeEnd1Based - 1);
                // Both ends are clamped into valid file indices; with no files both become 0 and
                // the first decode throws.
                rangeEnd = Clamp(rangeEnd, 0, Math.Max(0, _files.Length - 1));
                rangeStart = Clamp(rangeStart, 0, Math.Max(0, _files.Length - 1));
                // A reversed range is swapped rather than rejected, so start 50 and end 20 become
                // 20 to 50.
                if (rangeStart > rangeEnd) { int tmp = rangeStart; rangeStart = rangeEnd; rangeEnd = tmp; }

                // 3D ROI is centered on global slice count by %
                int startZ, endZ;

                if (previewOnly)
                {
                    // The preview window holds at least 16 slices, or the requested percentage of
                    // the range. For a 200-slice range at 25%, zCount is 50 and half is 25. With
                    // CenterZ 100 this gives startZ 75 and endZ 124.
                    int zCount = Math.Max(16, (int)Math.Round((rangeEnd - rangeStart + 1) * (p.RoiZPercent / 100.0)));
                    int half = zCount / 2;
                    int cz = Clamp(p.CenterZ, rangeStart, rangeEnd);
                    startZ = Math.Max(rangeStart, cz - half);
                    // Clipping at the range end would shorten the window, so startZ is pulled back
                    // afterwards. With CenterZ 195 the window first becomes 170 to 199, then
                    // startZ moves back to 150 so 50 slices are kept. A range shorter than zCount
                    // yields the whole range.
                    endZ = Math.Min(rangeEnd, startZ + zCount - 1);
                    startZ = Math.Max(rangeStart, endZ - zCount + 1);
                }
                else
                {
                    startZ = rangeStart;
                    endZ = rangeEnd;
                }


                // zLen counts sampled slices including startZ. From 0 to 10 with step 3 it is 4
                // (0, 3, 6, 9), so endZ itself is not reached unless the step divides the span.
                int zStep = Math.Max(1, p.ZSkip);
                int zLen = (endZ - startZ) / zStep + 1;

                // decode the first slice to get output size
                var d0 = DecodeGrayRobust(_files[startZ], p.Scale01);
                d0.gray = EnsureContiguousGray(d0.gray, d0.w, d0.h);
                var r0 = ProcessSlice(d0.gray, d0.w, d0.h, p);

                int outW = r0.OutW;
                int outH = r0.OutH;

                // allocate volume (binary 0/1)
                bool needCutawayDetailVol =
                    (p.CutawayEnabled && p.CutawayPreserveDetail && p.CutawayDetailPct > 0.01);

                // The estimate is one byte per voxel per buffer. For example, 1000×1000×500 with a
                // detail volume is 1e9 bytes, which is under the 1200 MiB limit. The int.MaxValue
                // check also guarantees the checked cast below succeeds.
                long voxelCount = (long)outW * (long)outH * (long)zLen;
                long primaryBuffers = needCutawayDetailVol ? 2L : 1L;
                long estimatedPrimaryBytes = voxelCount * primaryBuffers;

                const long maxPrimaryBytes = 1200L * 1024L * 1024L;
                if (voxelCount <= 0 || voxelCount > int.MaxValue || estimatedPrimaryBytes > maxPrimaryBytes)
                {
                    double gib = estimatedPrimaryBytes / (1024.0 * 1024.0 * 1024.0);
                    // Decode scale shrinks both X and Y, so bytes grow with the square of the
                    // scale and the ratio takes a square root. An estimate of 2400 MiB gives ratio
                    // sqrt(0.5) ≈ 0.707. With Scale01 1.0 this suggests 70%, kept between 20 and
                    // 100.
                    double ratio = (estimatedPrimaryBytes <= 0)
                        ? 1.0
                        : Math.Sqrt((double)maxPrimaryBytes / estimatedPrimaryBytes);
                    int suggestedScale = Math.Max(20, Math.Min(100, (int)Math.Floor(p.Scale01 * ratio * 100.0)));

                    throw new InvalidOperationException(
                        $"This STL build needs about {gib:0.00} GiB just for its primary binary volume" +
                        (needCutawayDetailVol ? " and detail volume" : "") + ". " +
                        $"That is too large to repair reliably in one pass. " +
                        $"Crop the sample, increase Z skip, or reduce Decode scale to about {suggestedScale}% or lower. " +
                        $"The build has been stopped before allocating the oversized buffers.");
                }

                int voxelCount32 = checked((int)voxelCount);
                byte[] vol01 = new byte[voxelCount32];
                byte[] detailVol01 = needCutawayDetailVol ? new byte[voxelCount32] : null;

                ProcParams pDetail = needCutawayDetailVol ? MakeCutawayDetailParams(p) : null;

                // spacing defaults
                double sx = 1.0, sy = 1.0, sz = 1.0;
                double ox = 0.0, oy = 0.0, oz = 0.0;
                // Spacing and origin come from _volumeForSpacing when one exists, otherwise 1 and
                // 0; any positive explicit spacing in the parameters then overrides each axis
                // separately.
                if (_volumeForSpacing != null)
                {
                    var sp = _volumeForSpacing.GetSpacing();
                    var org = _volumeForSpacing.GetOrigin();
                    sx = sp[0]; sy = sp[1]; sz = sp[2];
                    ox = org[0]; oy = org[1]; oz = org[2];
                }
                sx = (p.SpacingX > 0) ? p.SpacingX : sx;
                sy = (p.SpacingY > 0) ? p.SpacingY : sy;
                sz = (p.SpacingZ > 0) ? p.SpacingZ : sz;

                // Decoding at Scale01 leaves fewer pixels per row, so each output pixel spans
                // 1/Scale01 source pixels. A spacing of 0.1 at scale 0.5 becomes 0.2. Z is not
                // decode-scaled; instead szEff stretches it by the skip factor.
                sx /= p.Scale01;
                sy /= p.Scale01;
                double szEff = sz * zStep; // IMPORTANT: account for downstream Z skip

                // crop origin shift
                double newOx = ox + (r0.CropX0 * sx);
                double newOy = oy + (r0.CropY0 * sy);
                double newOz = oz + (startZ * sz);

                // The loop touches only the volume arrays and locals, and marshals progress to the
                // UI with Dispatcher.BeginInvoke. Everything after the await reads vol01 and
                // detailVol01 only once every slice has been written.
                await Task.Run(() =>
                {
                    // Starting at -2 makes the first slice qualify for an update even when its
                    // rounded percentage is 0; afterwards updates come every 2 percentage points
                    // and at 100.
                    int lastUi = -2;
                    for (int zi = 0; zi < zLen; zi++)
                    {
                        int zArr = startZ + zi * zStep;
                        if (zArr > endZ) zArr = endZ;

                        var dec = DecodeGrayRobust(_files[zArr], p.Scale01);
                        dec.gray = EnsureContiguousGray(dec.gray, dec.w, dec.h);
                        var res = ProcessSlice(dec.gray, dec.w, dec.h, p);

                        SliceProcResult resDetail = default(SliceProcResult);
                        if (needCutawayDetailVol)
                            resDetail = ProcessSlice(dec.gray, dec.w, dec.h, pDetail);


                        // Slice zi of the sampled sequence occupies the zi-th block of outW*outH
                        // bytes, whatever source index zArr it came from.
                        int dstOff = zi * (outW * outH);

                        // write binary 0/1 bytes
                        for (int i = 0; i < res.Mask255.Length; i++)
                            vol01[dstOff + i] = (res.Mask255[i] != 0) ? (byte)1 : (byte)0;

                        if (needCutawayDetailVol)
                        {
                            var dmask = resDetail.Mask255;
                            for (int i = 0; i < dmask.Length; i++)
                                detailVol01[dstOff + i] = (dmask[i] != 0) ? (byte)1 : (byte)0;
                        }
                        // UI update (every 2% or final)
                        int pct = (int)Math.Round(100.0 * (zi + 1) / zLen);
                        if (pct >= 100 || pct >= lastUi + 2)
                        {
                            lastUi = pct;
                            // The percentage and the 1-based source slice number are copied into
                            // locals for the queued update, which runs later on the UI thread.
                            int pctUi = pct;
                            int sliceUi = zArr + 1;

                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                pb.Value = pctUi;
                                txtProgress.Text = $"{pctUi}%  (slice {sliceUi}/{_files.Length}, step {zStep}x)";
                            }));
                        }

                    }
                });

                // -------- STL-only repair passes --------
                // These tighten the extracted mask before exporting it as STL.
                if (p.FillZGaps && p.ZGapMax > 0)
                {
                    FillSmallGapsAlongZ(vol01, outW, outH, zLen, p.ZGapMax);
                    if (needCutawayDetailVol && !p.CutawayDetailSkipRepairs) FillSmallGapsAlongZ(detailVol01, outW, outH, zLen, p.ZGapMax);
                }

                if (p.FillMissingSlices && p.MissingSliceMaxRun > 0)
                {
                    FillMissingSlicesByNeighborOr(vol01, outW, outH, zLen, p.MissingSliceMaxRun);
                    if (needCutawayDetailVol && !p.CutawayDetailSkipRepairs) FillMissingSlicesByNeighborOr(detailVol01, outW, outH, zLen, p.MissingSliceMaxRun);
                }

                if (p.Close3D && p.Close3DRadius > 0)
                {
                    BinaryClose3D(vol01, outW, outH, zLen, p.Close3DRadius);
                    if (needCutawayDetailVol && !p.CutawayDetailSkipRepairs) BinaryClose3D(detailVol01, outW, outH, zLen, p.Close3DRadius);
                }

                if (needCutawayDetailVol && p.CutawayDetailThickenVoxels > 0)
                {
                    BinaryDilate3D(detailVol01, outW, outH, zLen, p.CutawayDetailThickenVoxels);
                }

                // From here final01 and the f-prefixed sizes and origin track the current volume
                // as later passes pad it or add slices.
                byte[] final01 = vol01;
                int fw = outW, fh = outH, fd = zLen;
                double fOx = newOx, fOy = newOy, fOz = newOz;

                // Final printability fix: make the exported STL one enclosed solid by filling internal holes/cracks.
                // This avoids floating islands appearing inside the model when interior structures are not connected to the outside.
                if (p.Watertight3D)
                {
                    // One voxel of zeros is added on every side before cavity filling, and the
                    // origin is moved back one voxel per axis below, so existing voxels keep their
                    // world positions.
                    int pw, ph, pd;
                    byte[] printablePadded = PadVolume(final01, fw, fh, fd, 1, out pw, out ph, out pd);
                    byte[] wtPadded = (byte[])printablePadded.Clone();
                    FillInternalCavities3D(wtPadded, pw, ph, pd);

                    // With Preserve detail, keep the printable watertight shape for most of the part,
                    // but overlay the raw extracted detail in a band at the cut plane.
                    if (needCutawayDetailVol && p.CutawayEnabled && p.CutawayPreserveDetail && p.CutawayDetailPct > 0.01)
                    {
                        int pw2, ph2, pd2;
                        // The detail volume is padded the same way so both share dimensions. If
                        // they ever differed, the overlay would be skipped silently and the
                        // watertight shape would be kept unchanged.
                        byte[] detailPadded = PadVolume(detailVol01, fw, fh, fd, 1, out pw2, out ph2, out pd2);

                        if (pw2 == pw && ph2 == ph && pd2 == pd)
                        {
                            ApplyDetailBandAtOccupiedCutPlaneInPlace(wtPadded, detailPadded, pw, ph, pd,
                                p.CutawayDir, p.CutawayPct, p.CutawayDetailPct);
                        }
                    }

                    final01 = wtPadded;
                    fw = pw; fh = ph; fd = pd;
                    // Z uses szEff because the volume's Z spacing is the skipped spacing, not the
                    // source slice spacing.
                    fOx -= 1.0 * sx;
                    fOy -= 1.0 * sy;
                    fOz -= 1.0 * szEff;
                }

                // Apply cutaway after the watertight/padding step, but only when enabled.
                // This uses the volume's actual occupied minimum/maximum.
                // A Cut along Y of, say, 50 means: move from the first object slice to the middle of the respective occupied range.
                if (p.CutawayEnabled && p.CutawayPct > 0.01)
                {
                    // When watertight is on, this runs on the padded volume, so fw, fh and fd
                    // already include the extra border; the detail volume is not cut here.
                    ApplyCutawayAtOccupiedBoundsInPlace(final01, fw, fh, fd, p.CutawayDir, p.CutawayPct);
                }

                // Optional plinth after cutaway/padding.
                if (p.PlinthEnabled && p.PlinthSlices > 0)
                {
                    int nfd;
                    // AddPlinth returns a larger array whose depth is reported through nfd; fd is
                    // updated only after the detail volume has been handled with the old size.
                    final01 = AddPlinth(final01, fw, fh, fd, p.PlinthSlices, p.PlinthAtEnd, p.PlinthSquarePct, p.PlinthCirclePct, p.PlinthPolePct, out nfd);

                    // Keep the detail volume aligned with the plinth geometry.
                    if (needCutawayDetailVol && detailVol01 != null && detailVol01.Length == fw * fh * fd)
                    {
                        detailVol01 = AddPlinth(detailVol01, fw, fh, fd, p.PlinthSlices, p.PlinthAtEnd, p.PlinthSquarePct, p.PlinthCirclePct, p.PlinthPolePct, out _);
                    }
                    // Keep the geometric body in place. If the plinth is added at the start, the solid starts later inside the STL but no object is removed.
                    if (!p.PlinthAtEnd) fOz -= (p.PlinthSlices * szEff);
                    fd = nfd;
                }

                // Important: processing has zeros outside object mask.
                // For STL, keep a closed printable mesh: add a zero margin around the solid before modeling.
                int sfw, sfh, sfd;
                // A last zero margin closes the mesh at the array borders. Combined with the
                // watertight step, the solid then sits two voxels in from each face.
                final01 = PadVolume(final01, fw, fh, fd, 1, out sfw, out sfh, out sfd);
                fw = sfw; fh = sfh; fd = sfd;
                fOx -= sx; fOy -= sy; fOz -= szEff;
                // The volume gets szEff as its Z spacing, so skipped slices are spread over the
                // full physical depth.
                ResultVolume = CreateVtkVolumeFrom01(final01, fw, fh, fd, sx, sy, szEff, fOx, fOy, fOz);
                // The status reports the sampled size before padding and plinth, not the final
                // array dimensions.
                txtStatus.Text = previewOnly
                    ? $"Built ROI volume: {outW}×{outH}×{zLen}"
                    : $"Built FULL volume: {outW}×{outH}×{zLen}";

                lblBusy.Content = "";
            }
            catch (Exception ex)
            {
                lblBusy.Content = "";
                txtStatus.Text = "Build failed: " + ex.Message;
                ResultVolume = null;
            }
        }

        /// <summary>
        /// Clears solid voxels in a band next to the cut plane wherever they can be reached from
        /// the cut face through voxels that are 0 in the detail volume. Both arrays must share the
        /// w×h×d layout; null or different lengths, a non-positive band or an unknown direction
        /// leave solid01 unchanged.
        /// </summary>
        private static void CarveConnectedVoidsFromCutFaceInBand(byte[] solid01, byte[] detail01, int w, int h, int d,
            int dir, double cutPct, double bandPct)
        {
            if (solid01 == null || detail01 == null) return;
            if (solid01.Length != detail01.Length) return;
            if (bandPct <= 0.0) return;

            // The plane index uses the last index rather than the size, so cutPct 30 on w = 101
            // gives x = 30, and 100% gives the last column.
            int ipX = (int)Math.Round((cutPct / 100.0) * (w - 1));
            int ipY = (int)Math.Round((cutPct / 100.0) * (h - 1));
            int ipZ = (int)Math.Round((cutPct / 100.0) * (d - 1));

            // Band thickness is at least one voxel; bandPct 10 on w = 100 gives 10 columns.
            int wBand = Math.Max(1, (int)Math.Round((bandPct / 100.0) * w));
            int hBand = Math.Max(1, (int)Math.Round((bandPct / 100.0) * h));
            int dBand = Math.Max(1, (int)Math.Round((bandPct / 100.0) * d));

            int x0 = 0, x1 = w - 1;
            int y0 = 0, y1 = h - 1;
            int z0 = 0, z1 = d - 1;

            int refPlane = 0;
            int bandThickness = 0;

            // Each direction fixes one axis to a band that starts at the plane and runs away from
            // it, clipped to the volume. For example, Left with the plane at 30 and 10 columns
            // gives x 30 to 39, and RightToLeft gives 21 to 30. The other two axes keep their full
            // range.
            if (dir == (int)CutawayDirection.Left) { refPlane = ipX; bandThickness = wBand; x0 = refPlane; x1 = Math.Min(w - 1, refPlane + bandThickness - 1); }
            else if (dir == (int)CutawayDirection.RightToLeft) { refPlane = ipX; bandThickness = wBand; x1 = refPlane; x0 = Math.Max(0, refPlane - bandThickness + 1); }
            else if (dir == (int)CutawayDirection.Top) { refPlane = ipY; bandThickness = hBand; y0 = refPlane; y1 = Math.Min(h - 1, refPlane + bandThickness - 1); }
            else if (dir == (int)CutawayDirection.BottomToTop) { refPlane = ipY; bandThickness = hBand; y1 = refPlane; y0 = Math.Max(0, refPlane - bandThickness + 1); }
            else if (dir == (int)CutawayDirection.Closer) { refPlane = ipZ; bandThickness = dBand; z0 = refPlane; z1 = Math.Min(d - 1, refPlane + bandThickness - 1); }
            else if (dir == (int)CutawayDirection.FartherToCloser) { refPlane = ipZ; bandThickness = dBand; z1 = refPlane; z0 = Math.Max(0, refPlane - bandThickness + 1); }
            else return;

            int bw = (x1 - x0 + 1);
            int bh = (y1 - y0 + 1);
            int bd = (z1 - z0 + 1);
            if (bw <= 0 || bh <= 0 || bd <= 0) return;

            int slice = w * h;

            // Flood fill only in the void band. Start on the cut face and stay in detail==0.
            bool[] bandVisited = new bool[bw * bh * bd];
            var q = new System.Collections.Generic.Queue<int>(Math.Max(256, bw * bh));

            // Seed on the first band slice at the cut face.
            if (dir == 0 || dir == 1)
            {
                int xCut = (dir == 0) ? x0 : x1;
                int lx = xCut - x0;
                for (int zz = z0; zz <= z1; zz++)
                {
                    for (int yy = y0; yy <= y1; yy++)
                    {
                        int src = zz * slice + yy * w + xCut;
                        if (detail01[src] != 0) continue;
                        int ly = yy - y0;
                        int lz = zz - z0;
                        int bi = (lz * bh + ly) * bw + lx;
                        // A voxel is marked when it is enqueued, not when it is dequeued, so each
                        // band voxel enters the queue at most once.
                        if (!bandVisited[bi]) { bandVisited[bi] = true; q.Enqueue(bi); }
                    }
                }
            }
            else if (dir == 2 || dir == 3)
            {
                int yCut = (dir == 2) ? y0 : y1;
                int ly0 = yCut - y0;
                for (int zz = z0; zz <= z1; zz++)
                {
                    for (int xx = x0; xx <= x1; xx++)
                    {
                        int src = zz * slice + yCut * w + xx;
                        if (detail01[src] != 0) continue;
                        int lx = xx - x0;
                        int lz = zz - z0;
                        int bi = (lz * bh + ly0) * bw + lx;
                        if (!bandVisited[bi]) { bandVisited[bi] = true; q.Enqueue(bi); }
                    }
                }
            }
            else
            {
                int zCut = (dir == 4) ? z0 : z1;
                int lz0 = zCut - z0;
                for (int yy = y0; yy <= y1; yy++)
                {
                    for (int xx = x0; xx <= x1; xx++)
                    {
                        int src = zCut * slice + yy * w + xx;
                        if (detail01[src] != 0) continue;
                        int lx = xx - x0;
                        int ly = yy - y0;
                        int bi = (lz0 * bh + ly) * bw + lx;
                        if (!bandVisited[bi]) { bandVisited[bi] = true; q.Enqueue(bi); }
                    }
                }
            }

            // A breadth-first 6-neighbour fill. The band-local index is split back into lx, ly and
            // lz, then offset by x0, y0 and z0 to reach the full-volume index.
            while (q.Count > 0)
            {
                int bi = q.Dequeue();
                int lx = bi % bw;
                int tmp = bi / bw;
                int ly = tmp % bh;
                int lz = tmp / bh;

                int xx = x0 + lx;
                int yy = y0 + ly;
                int zz = z0 + lz;
                int src = zz * slice + yy * w + xx;

                // Void/cut-out region: remove surrounding raw object so the interior becomes connected.
                solid01[src] = 0;

                // Neighbor -x
                if (lx > 0)
                {
                    int nb = bi - 1;
                    if (!bandVisited[nb] && detail01[src - 1] == 0) { bandVisited[nb] = true; q.Enqueue(nb); }
                }
                // Neighbor +x
                if (lx + 1 < bw)
                {
                    int nb = bi + 1;
                    if (!bandVisited[nb] && detail01[src + 1] == 0) { bandVisited[nb] = true; q.Enqueue(nb); }
                }
                // Neighbor -y
                if (ly > 0)
                {
                    int nb = bi - bw;
                    int nsrc = src - w;
                    if (!bandVisited[nb] && detail01[nsrc] == 0) { bandVisited[nb] = true; q.Enqueue(nb); }
                }
                // Neighbor +y
                if (ly + 1 < bh)
                {
                    int nb = bi + bw;
                    int nsrc = src + w;
                    if (!bandVisited[nb] && detail01[nsrc] == 0) { bandVisited[nb] = true; q.Enqueue(nb); }
                }
                // Neighbor -z
                if (lz > 0)
                {
                    int nb = bi - bw * bh;
                    int nsrc = src - slice;
                    if (!bandVisited[nb] && detail01[nsrc] == 0) { bandVisited[nb] = true; q.Enqueue(nb); }
                }
                // Neighbor +z
                if (lz + 1 < bd)
                {
                    int nb = bi + bw * bh;
                    int nsrc = src + slice;
                    if (!bandVisited[nb] && detail01[nsrc] == 0) { bandVisited[nb] = true; q.Enqueue(nb); }
                }
            }
        }

        // -----------------------------
        // Plinth
        // -----------------------------

        private static byte[] PadVolume(byte[] vol01, int w, int h, int d, int pad, out int pw, out int ph, out int pd)
        {
            // Each axis grows by 2*pad. The new array starts all zero, so only the original rows
            // need copying and the border stays empty. For example, 4×3×2 with pad 1 becomes
            // 6×5×4, and row y of slice z starts at (z+1)*30 + (y+1)*6 + 1.
            pw = w + 2 * pad;
            ph = h + 2 * pad;
            pd = d + 2 * pad;
            int pslice = pw * ph;

            byte[] outV = new byte[pw * ph * pd];
            int slice = w * h;

            for (int z = 0; z < d; z++)
            {
                int srcZOff = z * slice;
                int dstZOff = (z + pad) * pslice;
                for (int y = 0; y < h; y++)
                {
                    // BlockCopy counts bytes, which equals voxels here because the arrays are byte
                    // arrays; each copy moves one w-long row.
                    Buffer.BlockCopy(vol01, srcZOff + y * w, outV, dstZOff + ((y + pad) * pw + pad), w);
                }
            }
            return outV;
        }

        private static byte[] AddPlinth(byte[] vol01, int w, int h, int d, int plinthSlices, bool atEnd,
            double squarePct, double circlePct, double polePct, out int newD)
        {
            // A negative slice count is treated as zero, and zero returns the same array, not a
            // copy, so callers must not assume a new buffer.
            plinthSlices = Math.Max(0, plinthSlices);
            newD = d + plinthSlices;

            // Important: a plinth must NEVER carve or move the main object upward.
            // With Top, keep the original slices at z=0 and append the plinth after them.
            // With Bottom, add the plinth before the original object and move retained geometry by that offset outside this function.
            if (plinthSlices == 0)
                return vol01;

            int slice = w * h;
            byte[] outV = new byte[w * h * newD];

            // With atEnd, the object keeps z = 0 to d-1 and the plinth fills d to newD-1.
            // Otherwise the plinth takes the first plinthSlices slices and the object moves up by
            // that many. The caller compensates for that move through the origin.
            if (atEnd)
                Buffer.BlockCopy(vol01, 0, outV, 0, vol01.Length);
            else
                Buffer.BlockCopy(vol01, 0, outV, plinthSlices * slice, vol01.Length);
            int cx = w / 2;
            int cy = h / 2;

            // add a solid block in plinth slices (no cutaway interaction)
            int zStart = (atEnd ? d : 0);
            int zEnd = (atEnd ? newD : plinthSlices);

            // Half-spans are measured from the centre voxel and are inclusive. squarePct 50 on w =
            // 100 gives 25, so x runs from 25 to 75 (51 voxels). Each half-span is capped at half
            // the side.
            int rowHalf = (int)Math.Round((squarePct / 100.0) * (w / 2.0)); // inclusive half-span
            int colHalf = (int)Math.Round((squarePct / 100.0) * (h / 2.0));
            rowHalf = Math.Max(0, Math.Min(w / 2, rowHalf));
            colHalf = Math.Max(0, Math.Min(h / 2, colHalf));

            // The circle radius is a percentage of half the shorter side; circlePct 50 on 100×80
            // gives r = 20. Square and circle are combined as a union, and a zero percentage turns
            // that shape off.
            double r = (circlePct / 100.0) * 0.5 * Math.Min(w, h);
            double r2 = (r <= 0) ? 0.0 : (r * r);

            for (int z = zStart; z < zEnd; z++)
            {
                int zOff = z * slice;

                for (int y = 0; y < h; y++)
                {
                    int dy = (y - cy);
                    for (int x = 0; x < w; x++)
                    {
                        int dx = (x - cx);

                        bool inSquare = (rowHalf > 0 && colHalf > 0 && Math.Abs(dx) <= rowHalf && Math.Abs(dy) <= colHalf);
                        bool inCircle = (r2 > 0.0) && ((dx * dx + dy * dy) <= r2);

                        // Plinth voxels are only ever set to 1, never cleared, so any object
                        // voxels already in these slices stay.
                        if (inSquare || inCircle)
                            outV[zOff + y * w + x] = 1;
                    }
                }
            }

            // pole: small cylinder connecting plinth and object (optional overlay)
            if (polePct > 0.01)
            {
                // The pole radius is a percentage of half the shorter side. Its squared radius is
                // at least 1, so even a tiny pole covers the centre voxel and its four direct
                // neighbours. polePct 10 on a 100-wide square gives radius 5.
                double polePx = (polePct / 100.0) * 0.5 * Math.Min(w, h);
                double pole2 = Math.Max(1.0, polePx * polePx);

                // build through the entire z range
                for (int z = 0; z < newD; z++)
                {
                    int zOff = z * slice;
                    for (int y = 0; y < h; y++)
                    {
                        int dy = (y - cy);
                        for (int x = 0; x < w; x++)
                        {
                            int dx = (x - cx);
                            if ((dx * dx + dy * dy) <= pole2)
                                outV[zOff + y * w + x] = 1;
                        }
                    }
                }
            }

            return outV;
        }

        // -----------------------------
        // Cutaway (before plinth)
        // -----------------------------

        private static void ApplyCutawayToSliceMaskInPlace(byte[] mask255, int w, int h, int sliceIndex0Based, int totalSlices, ProcParams p)
        {
            // Works on one 2D mask, using the same direction rules as the volume version. The
            // percentage is capped at 90 so part of the extent always remains. A disabled cutaway
            // or a percentage at or below 0.01 returns with the mask unchanged.
            if (!p.CutawayEnabled || p.CutawayPct <= 0.01) return;

            int dir = p.CutawayDir;
            double pct = Math.Max(0.0, Math.Min(90.0, p.CutawayPct));

            // cutX and cutY are counts of removed columns or rows; w = 200 at 25% clears 50
            // columns from the chosen side.
            int cutX = (int)Math.Round((pct / 100.0) * w);
            int cutY = (int)Math.Round((pct / 100.0) * h);
            cutX = Math.Max(0, Math.Min(w, cutX));
            cutY = Math.Max(0, Math.Min(h, cutY));

            if (dir == (int)CutawayDirection.Left)
            {
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < cutX; x++)
                        mask255[y * w + x] = 0;
            }
            else if (dir == (int)CutawayDirection.RightToLeft)
            {
                int start = Math.Max(0, w - cutX);
                for (int y = 0; y < h; y++)
                    for (int x = start; x < w; x++)
                        mask255[y * w + x] = 0;
            }
            else if (dir == (int)CutawayDirection.Top)
            {
                for (int y = 0; y < cutY; y++)
                    for (int x = 0; x < w; x++)
                        mask255[y * w + x] = 0;
            }
            else if (dir == (int)CutawayDirection.BottomToTop)
            {
                int start = Math.Max(0, h - cutY);
                for (int y = start; y < h; y++)
                    for (int x = 0; x < w; x++)
                        mask255[y * w + x] = 0;
            }
            else if (dir == (int)CutawayDirection.Closer)
            {
                // Depth directions clear a whole slice based on its index. With 100 slices at 30%,
                // Closer clears slices 0 to 29 and FartherToCloser clears 70 to 99.
                int zRemove = (int)Math.Round((pct / 100.0) * totalSlices);
                if (sliceIndex0Based < zRemove)
                    Array.Clear(mask255, 0, mask255.Length);
            }
            else if (dir == (int)CutawayDirection.FartherToCloser)
            {
                int zRemove = (int)Math.Round((pct / 100.0) * totalSlices);
                int start = Math.Max(0, totalSlices - zRemove);
                if (sliceIndex0Based >= start)
                    Array.Clear(mask255, 0, mask255.Length);
            }
        }

        /// <summary>
        /// Copies raw voxels over watertight ones in a band on the kept side of the cut, next to
        /// the removed region. Both arrays must share one layout; null or different lengths do
        /// nothing. detailPct is capped at 50, and the band is at least one voxel.
        /// </summary>
        private static void BlendWatertightWithRawNearCutPlane(byte[] wt01, byte[] raw01,
            int w, int h, int d, int dir, double cutPct, double detailPct)
        {
            if (wt01 == null || raw01 == null) return;
            if (wt01.Length != raw01.Length) return;

            detailPct = Math.Max(0.0, Math.Min(50.0, detailPct));
            if (detailPct <= 0.01) return;

            int slice = w * h;

            int bandX = (int)Math.Round((detailPct / 100.0) * w);
            int bandY = (int)Math.Round((detailPct / 100.0) * h);
            int bandZ = (int)Math.Round((detailPct / 100.0) * d);

            bandX = Math.Max(1, Math.Min(w, bandX));
            bandY = Math.Max(1, Math.Min(h, bandY));
            bandZ = Math.Max(1, Math.Min(d, bandZ));

            // The cut percentage is capped at 90 as in the cutaway itself, so the band is placed
            // against the same plane the cutaway removes up to.
            cutPct = Math.Max(0.0, Math.Min(90.0, cutPct));
            int cutX = (int)Math.Round((cutPct / 100.0) * w);
            int cutY = (int)Math.Round((cutPct / 100.0) * h);
            int cutZ = (int)Math.Round((cutPct / 100.0) * d);

            // Cut direction semantics match ApplyCutawayInPlace/ApplyCutawayToSliceMaskInPlace:
            // Left: cut x<cutX. Right: cut x>=w-cutX. Top: cut y<cutY.
            // Bottom: cut y>=h-cutY. Closer: cut z<cutZ. Farther: cut z>=d-cutZ.

            if (dir == (int)CutawayDirection.Left)
            {
                // For w = 200, cutPct 25 and detailPct 10, cutX is 50 and bandX is 20, so Left
                // copies x 50 to 69. RightToLeft takes xCut 150 and copies 130 to 149.
                int xStart = Math.Max(0, cutX);
                int xEnd = Math.Min(w, xStart + bandX);
                for (int z = 0; z < d; z++)
                {
                    int zOff = z * slice;
                    for (int y = 0; y < h; y++)
                    {
                        int row = zOff + y * w;
                        for (int x = xStart; x < xEnd; x++)
                            wt01[row + x] = raw01[row + x];
                    }
                }
            }
            else if (dir == (int)CutawayDirection.RightToLeft)
            {
                int xCut = Math.Max(0, w - cutX);
                int xStart = Math.Max(0, xCut - bandX);
                int xEnd = xCut;
                for (int z = 0; z < d; z++)
                {
                    int zOff = z * slice;
                    for (int y = 0; y < h; y++)
                    {
                        int row = zOff + y * w;
                        for (int x = xStart; x < xEnd; x++)
                            wt01[row + x] = raw01[row + x];
                    }
                }
            }
            else if (dir == (int)CutawayDirection.Top)
            {
                int yStart = Math.Max(0, cutY);
                int yEnd = Math.Min(h, yStart + bandY);
                for (int z = 0; z < d; z++)
                {
                    int zOff = z * slice;
                    for (int y = yStart; y < yEnd; y++)
                    {
                        int rowStart = zOff + y * w;
                        // Whole rows are copied with BlockCopy when the band covers entire rows;
                        // for depth directions whole slices are copied below.
                        System.Buffer.BlockCopy(raw01, rowStart, wt01, rowStart, w);
                    }
                }
            }
            else if (dir == (int)CutawayDirection.BottomToTop)
            {
                int yCut = Math.Max(0, h - cutY);
                int yStart = Math.Max(0, yCut - bandY);
                int yEnd = yCut;
                for (int z = 0; z < d; z++)
                {
                    int zOff = z * slice;
                    for (int y = yStart; y < yEnd; y++)
                    {
                        int rowStart = zOff + y * w;
                        System.Buffer.BlockCopy(raw01, rowStart, wt01, rowStart, w);
                    }
                }
            }
            else if (dir == (int)CutawayDirection.Closer)
            {
                int zStart = Math.Max(0, cutZ);
                int zEnd = Math.Min(d, zStart + bandZ);
                for (int z = zStart; z < zEnd; z++)
                {
                    int zOff = z * slice;
                    System.Buffer.BlockCopy(raw01, zOff, wt01, zOff, slice);
                }
            }
            else if (dir == (int)CutawayDirection.FartherToCloser)
            {
                int zCut = Math.Max(0, d - cutZ);
                int zStart = Math.Max(0, zCut - bandZ);
                int zEnd = zCut;
                for (int z = zStart; z < zEnd; z++)
                {
                    int zOff = z * slice;
                    System.Buffer.BlockCopy(raw01, zOff, wt01, zOff, slice);
                }
            }
        }

        // -----------------------------
        // 3D repairs (binary)
        // -----------------------------
        private static void FillMissingSlicesByNeighborOr(byte[] vol01, int w, int h, int d, int maxRun)
        {
            // Treats a slice with no solid voxel as missing. A run of at most maxRun missing
            // slices with solid slices on both sides has every slice set to the union of those two
            // neighbours.
            if (maxRun <= 0) return;
            int slice = w * h;

            // compute which slices are empty
            bool[] empty = new bool[d];
            for (int z = 0; z < d; z++)
            {
                int zOff = z * slice;
                bool any = false;
                for (int i = 0; i < slice; i++)
                {
                    if (vol01[zOff + i] != 0) { any = true; break; }
                }
                empty[z] = !any;
            }

            // For example, with slices 4 and 5 empty, 3 and 6 solid, and maxRun 2, both become 3
            // OR 6. Runs that touch the first or last slice have only one neighbour and stay
            // empty.
            int z0 = 0;
            while (z0 < d)
            {
                if (!empty[z0]) { z0++; continue; }

                int a = z0;
                while (z0 < d && empty[z0]) z0++;
                int b = z0; // exclusive end of empty run
                int runLen = b - a;

                if (runLen > maxRun) continue;
                if (a <= 0 || b >= d) continue; // no neighbors on both sides
                if (empty[a - 1] || empty[b]) continue;

                // fill by OR(prev,next)
                int zPrev = a - 1;
                int zNext = b;

                for (int z = a; z < b; z++)
                {
                    int zOff = z * slice;
                    int prevOff = zPrev * slice;
                    int nextOff = zNext * slice;

                    for (int i = 0; i < slice; i++)
                    {
                        // Every slice of a filled run receives the same union, so the gap is
                        // bridged by a straight extrusion rather than an interpolation.
                        vol01[zOff + i] = (byte)((vol01[prevOff + i] | vol01[nextOff + i]) != 0 ? 1 : 0);
                    }
                    empty[z] = false; // it's no longer empty after filling
                }
            }
        }

        private static void ApplyCutawayInPlace(byte[] vol01, int w, int h, int d, int dir, double pct)
        {
            // Clears a fixed fraction of the whole volume from one side, capped at 90% so
            // something always remains. d = 40 at 25% gives cutZ 10, so Closer clears slices 0 to
            // 9. FartherToCloser clears 30 to 39.
            pct = Math.Max(0.0, Math.Min(90.0, pct));
            int slice = w * h;

            int cutX = (int)Math.Round((pct / 100.0) * w);
            int cutY = (int)Math.Round((pct / 100.0) * h);
            int cutZ = (int)Math.Round((pct / 100.0) * d);

            cutX = Math.Max(0, Math.Min(w, cutX));
            cutY = Math.Max(0, Math.Min(h, cutY));
            cutZ = Math.Max(0, Math.Min(d, cutZ));

            if (dir == (int)CutawayDirection.Left)
            {
                for (int z = 0; z < d; z++)
                {
                    int zOff = z * slice;
                    for (int y = 0; y < h; y++)
                        for (int x = 0; x < cutX; x++)
                            vol01[zOff + y * w + x] = 0;
                }
            }
            else if (dir == (int)CutawayDirection.RightToLeft)
            {
                int start = Math.Max(0, w - cutX);
                for (int z = 0; z < d; z++)
                {
                    int zOff = z * slice;
                    for (int y = 0; y < h; y++)
                        for (int x = start; x < w; x++)
                            vol01[zOff + y * w + x] = 0;
                }
            }
            else if (dir == (int)CutawayDirection.Top)
            {
                for (int z = 0; z < d; z++)
                {
                    int zOff = z * slice;
                    for (int y = 0; y < cutY; y++)
                        for (int x = 0; x < w; x++)
                            vol01[zOff + y * w + x] = 0;
                }
            }
            else if (dir == (int)CutawayDirection.BottomToTop)
            {
                int start = Math.Max(0, h - cutY);
                for (int z = 0; z < d; z++)
                {
                    int zOff = z * slice;
                    for (int y = start; y < h; y++)
                        for (int x = 0; x < w; x++)
                            vol01[zOff + y * w + x] = 0;
                }
            }
            else if (dir == (int)CutawayDirection.Closer)
            {
                // Depth cuts clear contiguous whole slices with one Array.Clear. The length is
                // capped so the cleared span stays inside the array.
                int n = Math.Min(vol01.Length, cutZ * slice);
                Array.Clear(vol01, 0, n); // wipes first cutZ slices
            }
            else if (dir == (int)CutawayDirection.FartherToCloser)
            {
                int start = Math.Max(0, d - cutZ);
                int off = start * slice;
                int n = Math.Min(vol01.Length - off, cutZ * slice);
                if (n > 0) Array.Clear(vol01, off, n); // wipes last cutZ slices
            }
        }

        // Fills along Z where a vertical run of "0" is <= maxGap and is bounded by "1" above and below.
        private static void FillSmallGapsAlongZ(byte[] vol01, int w, int h, int d, int maxGap)
        {
            // Each (x, y) column is walked along Z with a stride of one slice. Voxels must be
            // exactly 0 or 1, because runs are found by testing for those two values.
            if (maxGap <= 0) return;
            int slice = w * h;

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int col = x + y * w;
                    int z = 0;
                    while (z < d)
                    {
                        // skip leading 0 to the first 1
                        while (z < d && vol01[col + z * slice] == 0) z++;
                        if (z >= d) break;

                        // walk the run of 1
                        int gapStart = z;
                        while (gapStart < d && vol01[col + gapStart * slice] == 1) gapStart++;

                        // now find the end of the following run of 0
                        int gapEnd = gapStart;
                        while (gapEnd < d && vol01[col + gapEnd * slice] == 0) gapEnd++;

                        // Only a zero run that ends inside the column is filled, so leading and
                        // trailing zeros stay. For example, the column 1,1,0,0,1,0,0,0 with maxGap
                        // 2 becomes 1,1,1,1,1,0,0,0.
                        int gapLen = gapEnd - gapStart;
                        if (gapEnd < d && gapLen > 0 && gapLen <= maxGap)
                        {
                            for (int k = gapStart; k < gapEnd; k++)
                                vol01[col + k * slice] = 1;
                        }

                        // The walk resumes at the gap start. A filled gap then joins the next
                        // solid run, while an unfilled gap is skipped as leading zeros.
                        z = gapStart;
                    }
                }
            }
        }

        // 3D binary closing: dilate xN then erode xN (N = radius)
        private static void BinaryClose3D(byte[] vol01, int w, int h, int d, int radius)
        {
            // Each dilation step grows by one voxel along the six face directions, so radius steps
            // reach voxels within city-block distance radius. The erosion steps then shrink back
            // by the same amount. Holes and cracks narrower than the dilation are closed, and the
            // outline is kept.
            if (radius <= 0) return;

            int slice = w * h;
            int total = slice * d;

            // dilate (neighbors in face directions only; cheap and works well)
            byte[] cur = new byte[total];
            // Work happens on copies, and each step writes a fresh array, so every voxel in a step
            // sees only the previous step's values. The array is rebuilt from scratch on every
            // step.
            Buffer.BlockCopy(vol01, 0, cur, 0, total);

            for (int iter = 0; iter < radius; iter++)
            {
                byte[] nxt = new byte[total];
                for (int i = 0; i < total; i++)
                {
                    if (cur[i] == 1) { nxt[i] = 1; continue; }

                    // The flat index is split back into x, y and z so the neighbour tests can skip
                    // sides outside the volume.
                    int z = i / slice;
                    int rem = i - z * slice;
                    int y = rem / w;
                    int x = rem - y * w;

                    bool any = false;
                    if (x > 0 && cur[i - 1] == 1) any = true;
                    else if (x + 1 < w && cur[i + 1] == 1) any = true;
                    else if (y > 0 && cur[i - w] == 1) any = true;
                    else if (y + 1 < h && cur[i + w] == 1) any = true;
                    else if (z > 0 && cur[i - slice] == 1) any = true;
                    else if (z + 1 < d && cur[i + slice] == 1) any = true;

                    nxt[i] = any ? (byte)1 : (byte)0;
                }
                cur = nxt;
            }

            // erode back (only where all 6 neighbors are 1, else 0)
            for (int iter = 0; iter < radius; iter++)
            {
                byte[] nxt = new byte[total];
                for (int i = 0; i < total; i++)
                {
                    // Only solid voxels can survive erosion. For example, a single empty voxel
                    // enclosed by solid becomes 1 on dilation and stays, because all its
                    // neighbours are 1.
                    if (cur[i] == 0) { nxt[i] = 0; continue; }

                    int z = i / slice;
                    int rem = i - z * slice;
                    int y = rem / w;
                    int x = rem - y * w;

                    // require all existing neighbors are 1
                    bool all = true;
                    // A neighbor outside the volume is skipped, as dilation never grew there, so
                    // solid voxels on the outer faces are kept.
                    if (x > 0) all &= (cur[i - 1] == 1);
                    if (all && x + 1 < w) all &= (cur[i + 1] == 1);
                    if (all && y > 0) all &= (cur[i - w] == 1);
                    if (all && y + 1 < h) all &= (cur[i + w] == 1);
                    if (all && z > 0) all &= (cur[i - slice] == 1);
                    if (all && z + 1 < d) all &= (cur[i + slice] == 1);

                    nxt[i] = all ? (byte)1 : (byte)0;
                }
                cur = nxt;
            }

            // The result is copied back into the caller's array, so references to vol01 held by
            // the caller see the closed volume.
            Buffer.BlockCopy(cur, 0, vol01, 0, total);
        }

    }
}
