/*
 * Splits length-prefixed H.264 or HEVC sample data into access units and recovers a picture order
 * count for each. FromTrack reads the avcC/hvcC record of the first sample entry to get the
 * length-field size and the initial parameter sets, which LearnParameterSet stores in per-codec
 * tables keyed by id. ReadFrame walks NAL units from an offset, classifying each with Inspect and
 * checking slice headers against those tables, and stops at the next frame start. On commit it
 * advances the decode index, the last frame_num or lsb, and the MSB/LSB state that Poc carries
 * from frame to frame, so committed frames must arrive in decode order while probes pass commit
 * false. StartsCutFrame tells whether a buffer end falls inside a frame.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace BriroNor.Media.Video;

/// NAL units in ISO length-prefixed form, with a picture-order recovery that follows
/// H.264/H.265: the parameter sets in <c>avcC</c>/<c>hvcC</c> supply the field widths, and
/// picture order count advances only at pictures that are kept as reference pictures.
internal sealed class NalStream
{
    private readonly VideoCodecKind _codec;
    /// <summary>
    /// Bytes in each NAL length prefix, 1 to 4, taken as lengthSizeMinusOne plus one from the
    /// config record.
    /// </summary>
    private readonly int _lengthSize;
    /// <summary>
    /// Upper bound for one NAL unit and for a whole access unit; larger lengths are treated as
    /// corrupt data.
    /// </summary>
    private readonly int _maxFrame;
    /// <summary>
    /// H.264 SPS by sps id; the PPS table below maps each pps id to the sps id it references.
    /// </summary>
    private readonly Dictionary<uint, H264Sps> _h264Sps = [];
    private readonly Dictionary<uint, uint> _h264Pps = [];
    private readonly Dictionary<uint, HevcSps> _hevcSps = [];
    private readonly Dictionary<uint, HevcPps> _hevcPps = [];
    /// <summary>
    /// Poc carries these two between committed frames, and only reference pictures move them, as
    /// the MSB rule requires.
    /// </summary>
    private int _prevPocMsb;
    private int _prevPocLsb;
    /// <summary>
    /// Count of committed frames; doubled, it is the order given when no POC can be parsed.
    /// </summary>
    private int _decodeIndex;
    /// <summary>
    /// -1 means no frame committed yet, which Continues treats as accepting any order.
    /// </summary>
    private int _lastFrameNum = -1;
    private int _lastPocLsb = -1;

    private NalStream(VideoCodecKind codec, int lengthSize, int maxFrame)
    {
        _codec = codec;
        _lengthSize = lengthSize;
        _maxFrame = maxFrame;
    }

    public VideoCodecKind Codec => _codec;

    public static NalStream? FromTrack(Mp4Track track)
    {
        var codec = track.Codec switch
        {
            "avc1" or "avc3" => VideoCodecKind.H264,
            "hvc1" or "hev1" => VideoCodecKind.Hevc,
            _ => (VideoCodecKind?)null,
        };
        if (codec is null)
        {
            return null;
        }

        // Skips the first eight bytes so entry begins at the first sample entry, whose size is its
        // leading big-endian 32-bit value.
        var entry = track.Stsd.AsSpan(8);
        // 86 bytes covers the box header and the fixed visual sample-entry fields, so child boxes
        // such as avcC start after them.
        if (entry.Length < 86)
        {
            return null;
        }

        // Clamped to the bytes present, so an oversized size field cannot slice past the buffer.
        var entrySize = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(entry), (uint)entry.Length);
        var stsd = entry.Slice(0, entrySize);
        var config = Mp4Boxes.Child(stsd.ToArray(), codec == VideoCodecKind.H264 ? "avcC" : "hvcC", 86);
        if (config is null)
        {
            return null;
        }

        // At least 1 MiB, or four times the largest sample; with a largest sample of 400,000 bytes
        // the cap is 1,600,000.
        var maxFrame = Math.Max(1 << 20, track.Samples.Count > 0 ? track.Samples.Max(s => s.Size) * 4 : 0);
        if (codec == VideoCodecKind.H264)
        {
            if (config.Length < 7)
            {
                return null;
            }

            // avcC byte 4 holds lengthSizeMinusOne in its low two bits, so a value of 3 gives
            // 4-byte prefixes.
            var stream = new NalStream(VideoCodecKind.H264, (config[4] & 3) + 1, maxFrame);
            var pos = 6;
            for (var set = 0; set < 2 && pos < config.Length; set++)
            {
                // Pass 0 reads the SPS list, counted in the low five bits of byte 5; pass 1 reads
                // the PPS count byte that follows the SPS list.
                var count = set == 0 ? config[5] & 31 : config[pos++];
                for (var i = 0; i < count && pos + 2 <= config.Length; i++)
                {
                    var size = BinaryPrimitives.ReadUInt16BigEndian(config.AsSpan(pos));
                    // A set that runs past the record ends this list; sets already learned stay in
                    // effect.
                    if (pos + 2 + size > config.Length)
                    {
                        break;
                    }

                    stream.LearnParameterSet(config.AsSpan(pos + 2, size));
                    pos += 2 + size;
                }
            }

            return stream;
        }

        if (config.Length < 23)
        {
            return null;
        }

        // hvcC byte 21 carries lengthSizeMinusOne, byte 22 the number of arrays, and the arrays
        // start at byte 23.
        var hevc = new NalStream(VideoCodecKind.Hevc, (config[21] & 3) + 1, maxFrame);
        var offset = 23;
        for (var array = 0; array < config[22] && offset + 3 <= config.Length; array++)
        {
            // Each array opens with one type byte, then a 16-bit count of the units in it.
            var nalCount = BinaryPrimitives.ReadUInt16BigEndian(config.AsSpan(offset + 1));
            offset += 3;
            for (var i = 0; i < nalCount && offset + 2 <= config.Length; i++)
            {
                var size = BinaryPrimitives.ReadUInt16BigEndian(config.AsSpan(offset));
                if (offset + 2 + size > config.Length)
                {
                    break;
                }

                hevc.LearnParameterSet(config.AsSpan(offset + 2, size));
                offset += 2 + size;
            }
        }

        return hevc;
    }

    /// Reads the access unit at <paramref name="offset"/> inside <paramref name="data"/>, or returns
    /// null when no complete frame is there. <paramref name="commit"/> updates the order state:
    /// probes must leave it untouched so they cannot disturb what the next real frame sees.
    public AccessUnit? ReadFrame(ReadOnlySpan<byte> data, int offset, long baseOffset,
        bool commit = true, int? previous = null)
    {
        var pos = offset;
        var started = false;
        var key = false;
        var resetsOrder = false;
        var order = 0;
        int frameNum = -1, address = -1;
        // Needs the length field plus at least one byte of a unit; otherwise the frame ends here.
        while (pos + _lengthSize < data.Length)
        {
            var length = NalLength(data, pos);
            // Lengths under 2 cannot hold an HEVC header; an overlong or overrunning unit ends the
            // frame at what has been read.
            if (length < 2 || length > _maxFrame || pos + _lengthSize + length > data.Length)
            {
                break;
            }

            var nal = data.Slice(pos + _lengthSize, length);
            var info = Inspect(nal);
            if (!info.Valid)
            {
                break;
            }
            // A new frame starts at a slice with first_mb_in_slice == 0 — or at an access
            // unit delimiter, which announces one. Dependent slices and extra tiles continue it.
            if (started && info.StartsFrame)
            {
                break;
            }
            // A stream can open on anything rather than a slice: SPS/PPS, SEI, an AUD. Those
            // belong to the first picture, so they are taken while no picture has begun yet.
            if (!started && !info.IsSlice && !info.CanLead)
            {
                break;
            }
            if (info.IsSlice)
            {
                var header = SliceHeader(nal, info);
                if (!header.Valid)
                {
                    break;
                }
                if (!started)
                {
                    // The first slice must open its picture and keep the order going from
                    // previous, or else from the last committed frame_num or lsb; otherwise no
                    // frame starts at this offset.
                    if (!info.FirstSliceOfPicture
                        || !Continues(header, info, previous ?? (_codec == VideoCodecKind.H264 ? _lastFrameNum : _lastPocLsb)))
                    {
                        return null;
                    }
                    key = info.IsKey;
                    resetsOrder = info.ResetsOrder;
                    frameNum = header.FrameNum;
                    if (commit)
                    {
                        // Only computed on commit because Poc mutates the MSB/LSB state; probes
                        // report order 0.
                        order = Poc(nal, info);
                    }
                }
                else if (_codec == VideoCodecKind.H264)
                {
                    // Slices are consecutive on the decode side: the address only moves forward
                    // within a picture, and frame_num changes only at a picture boundary.
                    if (header.FrameNum != frameNum || header.Address <= address)
                    {
                        break;
                    }
                }
                // Kept so the next H.264 slice can be checked for a strictly larger address.
                address = header.Address;
                started = true;
            }
            else if (started && !info.CanFollow)
            {
                // SEI and delimiters may trail a picture; sequence headers handed over in the
                // samples themselves (MP4, Annex B) are a new header for the whole decoder and
                // end the picture.
                break;
            }

            // Parameter sets carried in samples update the tables only on commit, so a probe
            // leaves them as they were.
            if (info.IsParameterSet && commit)
            {
                LearnParameterSet(nal);
            }
            pos += _lengthSize + length;
            // Cumulative size cap: a frame larger than maxFrame yields no access unit at all.
            if (pos - offset > _maxFrame)
            {
                return null;
            }
        }

        if (!started)
        {
            return null;
        }

        if (commit)
        {
            _decodeIndex++;
            if (_codec == VideoCodecKind.H264)
            {
                _lastFrameNum = frameNum;
            }
            else
            {
                // For HEVC the slice header puts the POC lsb in FrameNum, so it is stored as the
                // last lsb.
                _lastPocLsb = frameNum;
            }
        }
        // The span counts the length prefixes of every unit taken, and baseOffset turns the offset
        // into a position in the whole stream.
        return new AccessUnit(baseOffset + offset, pos - offset, key, resetsOrder, order, frameNum);
    }

    /// Whether <paramref name="offset"/> starts a frame the cut point interrupts rather than
    /// ends.
    public bool StartsCutFrame(ReadOnlySpan<byte> data, int offset)
    {
        // Not even the length field and three header bytes fit, so the frame is taken as cut.
        if (offset + _lengthSize + 3 > data.Length)
        {
            return true;
        }
        var length = NalLength(data, offset);
        // An implausible length means no frame starts here, so there is nothing to interrupt.
        if (length < 2 || length > _maxFrame)
        {
            return false;
        }
        if (offset + _lengthSize + length <= data.Length)
        {
            return false;
        }
        // Inspects only the bytes present; a truncated slice or leading unit counts as a cut
        // frame.
        var info = Inspect(data.Slice(offset + _lengthSize, Math.Min(length, data.Length - offset - _lengthSize)));
        return info.Valid && (info.IsSlice || info.CanLead);
    }

    /// <summary>
    /// Big-endian length of 1 to 4 bytes; 4-byte values above int.MaxValue clamp so the maxFrame
    /// check rejects them.
    /// </summary>
    private int NalLength(ReadOnlySpan<byte> d, int pos) => _lengthSize switch
    {
        4 => (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(d[pos..]), int.MaxValue),
        2 => BinaryPrimitives.ReadUInt16BigEndian(d[pos..]),
        3 => (d[pos] << 16) | (d[pos + 1] << 8) | d[pos + 2],
        _ => d[pos],
    };

    /// <summary>
    /// Classifies one unit without touching order state; default, with Valid false, makes every
    /// caller stop.
    /// </summary>
    private NalInfo Inspect(ReadOnlySpan<byte> nal)
    {
        if (_codec == VideoCodecKind.H264)
        {
            // A set forbidden_zero_bit marks data that is not a NAL header.
            if ((nal[0] & 0x80) != 0)
            {
                return default;
            }
            var type = nal[0] & 0x1F;
            // With the forbidden bit clear, the top bits give nal_ref_idc, 0 to 3.
            var idc = nal[0] >> 5;
            switch (type)
            {
                case 1 or 5:
                {
                    var r = new BitReader(nal[1..]);
                    var firstMb = r.Ue();
                    var sliceType = r.Ue();
                    // Slice type must be 0 to 9 and the PPS must already be known, so random bytes
                    // rarely pass as a slice.
                    if (r.Failed || sliceType > 9 || !_h264Pps.ContainsKey(r.Ue()))
                    {
                        return default;
                    }
                    // An IDR slice must be a reference picture, so nal_ref_idc 0 on type 5 is
                    // rejected.
                    if (type == 5 && idc == 0)
                    {
                        return default;
                    }
                    var key = type == 5;
                    return new NalInfo(true, true, firstMb == 0, firstMb == 0, false, key, key, false, type, idc, 0);
                }
                // SEI and AUD both start a frame and may lead it; SPS and PPS do the same and are
                // also learned.
                case 6 or 9:
                    return new NalInfo(true, false, false, true, true, false, false, false, type, idc, 0);
                case 7 or 8:
                    return new NalInfo(true, false, false, true, true, false, false, true, type, idc, 0);
                default:
                    return default;
            }
        }
        if ((nal[0] & 0x80) != 0 || nal.Length < 3)
        {
            return default;
        }
        var kind = (nal[0] >> 1) & 0x3F;
        // The six-bit layer id spans both header bytes; for header bytes 0x26 0x01, kind is 19,
        // layer 0 and temporal id 0.
        var layer = ((nal[0] & 1) << 5) | (nal[1] >> 3);
        var temporal = (nal[1] & 7) - 1;
        if (layer != 0 || temporal < 0)
        {
            return default;
        }
        // Slice types are 0 to 9 and 16 to 21; 10 to 15 are reserved and excluded.
        if (kind <= 21 && kind is not (>= 10 and <= 15))
        {
            var r = new BitReader(nal[2..]);
            var first = r.Bit() == 1;
            // IRAP types carry no_output_of_prior_pics_flag before the PPS id.
            if (kind is >= 16 and <= 23)
            {
                r.Bit();
            }
            var pps = r.Ue();
            if (r.Failed || !_hevcPps.ContainsKey(pps))
            {
                return default;
            }
            var irap = kind is >= 16 and <= 21;
            // BLA and IDR pictures restart the order; CRA does not.
            var resetsOrder = kind is >= 16 and <= 20;
            return new NalInfo(true, true, first, first, false, irap, resetsOrder, false, kind, 0, temporal);
        }
        // VPS, SPS and PPS (32 to 34), AUD (35) and prefix SEI (39) lead a frame; suffix SEI (40)
        // may only follow one.
        return kind switch
        {
            32 or 33 or 34 => new NalInfo(true, false, false, true, true, false, false, true, kind, 0, temporal),
            35 or 39 => new NalInfo(true, false, false, true, true, false, false, false, kind, 0, temporal),
            40 => new NalInfo(true, false, false, false, false, false, false, false, kind, 0, temporal, true),
            _ => default,
        };
    }

    private void LearnParameterSet(ReadOnlySpan<byte> nal)
    {
        // BitReader flags running out through Failed, but span indexing and slicing can still throw
        // on short input. Catching that keeps a bad set from aborting the track.
        try
        {
            if (_codec == VideoCodecKind.H264)
            {
                LearnH264(nal);
            }
            else
            {
                LearnHevc(nal);
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentOutOfRangeException)
        {
            // A corrupt parameter set leaves the earlier ones in effect.
        }
    }

    private void LearnH264(ReadOnlySpan<byte> nal)
    {
        var type = nal[0] & 0x1F;
        var r = new BitReader(nal[1..]);
        if (type == 8)
        {
            var ppsId = r.Ue();
            var spsId = r.Ue();
            // Ids are kept only within H.264 ranges: PPS 0 to 255, SPS 0 to 31.
            if (!r.Failed && ppsId < 256 && spsId < 32)
            {
                _h264Pps[ppsId] = spsId;
            }
            return;
        }
        if (type != 7)
        {
            return;
        }
        var profile = r.Bits(8);
        r.Skip(16);  // constraint flags and level
        var id = r.Ue();
        var separate = false;
        // Only these profiles carry chroma format, bit depths and scaling lists before
        // log2_max_frame_num.
        if (profile is 44 or 83 or 86 or 100 or 110 or 118 or 122 or 128 or 134 or 135 or 138 or 139 or 244)
        {
            var chroma = r.Ue();
            if (chroma == 3)
            {
                separate = r.Bit() == 1;
            }
            r.Ue();   // bit depths
            r.Ue();
            r.Bit();  // qpprime
            if (r.Bit() == 1)
            {
                // Six 4x4 lists of 16 coefficients, then 8x8 lists of 64; 4:4:4 has six 8x8 lists
                // instead of two.
                var lists = chroma != 3 ? 8 : 12;
                for (var i = 0; i < lists; i++)
                {
                    if (r.Bit() == 1)
                    {
                        var size = i < 6 ? 16 : 64;
                        var last = 8;
                        var next = 8;
                        for (var j = 0; j < size; j++)
                        {
                            if (next != 0)
                            {
                                // Delta coding from the standard; parsing each delta is what moves
                                // the reader past the list, and a zero next ends reading it.
                                next = ((last + r.Se()) + 256) % 256;
                            }
                            last = next == 0 ? last : next;
                        }
                    }
                }
            }
        }
        var log2Frame = (int)r.Ue() + 4;
        var pocType = (int)r.Ue();
        var log2MaxPoc = 0;
        if (pocType == 0)
        {
            log2MaxPoc = (int)r.Ue() + 4;
        }
        else if (pocType == 1)
        {
            r.Bit();
            r.Se();
            r.Se();
            var cycle = r.Ue();
            // The cycle length is capped at 256 so a corrupt count cannot make the loop run for
            // long.
            for (var i = 0; i < cycle && i < 256; i++)
            {
                r.Se();
            }
        }
        r.Ue();  // num_ref_frames
        // gaps_in_frame_num_value_allowed_flag.
        r.Bit();
        var mbWidth = (int)r.Ue() + 1;
        var mbHeight = (int)r.Ue() + 1;
        var frameMbsOnly = r.Bit() == 1;
        if (!r.Failed && id < 32)
        {
            // Without frame_mbs_only the height is in field-pair units: interlaced 1080 gives 120
            // x 34 x 2 = 8160 macroblocks, as progressive 120 x 68 does.
            _h264Sps[id] = new H264Sps(log2Frame, pocType, log2MaxPoc, frameMbsOnly, separate,
                mbWidth * mbHeight * (frameMbsOnly ? 1 : 2));
        }
    }

    private void LearnHevc(ReadOnlySpan<byte> nal)
    {
        var type = (nal[0] >> 1) & 0x3F;
        var r = new BitReader(nal[2..]);
        if (type == 34)
        {
            var ppsId = r.Ue();
            // The PPS's SPS id is skipped; HEVC lookups use the first stored SPS.
            r.Ue();
            var dependent = r.Bit() == 1;
            var output = r.Bit() == 1;
            var extra = (int)r.Bits(3);
            if (!r.Failed && ppsId < 64)
            {
                _hevcPps[ppsId] = new HevcPps(dependent, output, extra);
            }
            return;
        }
        if (type != 33)
        {
            return;
        }
        // Skips vps id, then reads max_sub_layers_minus1, which is the number of sub-layer flag
        // pairs in profile_tier_level.
        r.Skip(4);
        var maxSubLayers = (int)r.Bits(3);
        r.Skip(1);
        // General profile fields (88 bits), then general_level_idc (8 bits).
        r.Skip(88);
        r.Skip(8);
        var subLayers = new bool[maxSubLayers];
        var subOrder = new bool[maxSubLayers];
        for (var i = 0; i < maxSubLayers; i++)
        {
            subLayers[i] = r.Bit() == 1;
            subOrder[i] = r.Bit() == 1;
        }
        if (maxSubLayers > 0)
        {
            // Flag pairs are padded to eight entries when any sub-layers exist.
            for (var i = maxSubLayers; i < 8; i++)
            {
                r.Skip(2);
            }
        }
        for (var i = 0; i < maxSubLayers; i++)
        {
            if (subLayers[i])
            {
                r.Skip(88);
            }
            if (subOrder[i])
            {
                r.Skip(8);
            }
        }
        var id = r.Ue();
        var chroma = r.Ue();
        var separate = chroma == 3 && r.Bit() == 1;
        // Picture width and height; the optional four offsets after them are the conformance
        // window.
        r.Ue();
        r.Ue();
        if (r.Bit() == 1)
        {
            r.Ue();
            r.Ue();
            r.Ue();
            r.Ue();
        }
        // Luma and chroma bit depths, ahead of log2_max_pic_order_cnt_lsb_minus4.
        r.Ue();
        r.Ue();
        var log2MaxPoc = (int)r.Ue() + 4;
        // A value of 4 gives 8 bits and a modulus of 256; ids and lengths outside the HEVC ranges
        // are dropped.
        if (!r.Failed && id < 16 && log2MaxPoc <= 16)
        {
            _hevcSps[id] = new HevcSps(log2MaxPoc, separate);
        }
    }

    private Slice SliceHeader(ReadOnlySpan<byte> nal, NalInfo info)
    {
        if (_codec == VideoCodecKind.H264)
        {
            var r = new BitReader(nal[1..]);
            var firstMb = r.Ue();
            r.Ue(); // slice_type
            var pps = r.Ue();
            // The SPS is reached through the PPS, so both must be known for the slice to count.
            if (!_h264Pps.TryGetValue(pps, out var spsId) || !_h264Sps.TryGetValue(spsId, out var sps))
            {
                return default;
            }
            // A first macroblock beyond the picture size means the header is not real.
            if (firstMb >= sps.PicSizeInMbs)
            {
                return default;
            }
            if (sps.SeparateColourPlane)
            {
                r.Skip(2);          // colour_plane_id
            }
            var frameNum = (int)r.Bits(sps.Log2MaxFrameNum);
            // An IDR picture must have frame_num 0.
            if (r.Failed || (info.Type == 5 && frameNum != 0))
            {
                return default;
            }
            return new Slice(true, (int)firstMb, frameNum);
        }
        var h = new BitReader(nal[2..]);
        var first = h.Bit() == 1;
        if (info.Type is >= 16 and <= 23)
        {
            h.Bit();
        }
        var ppsId = h.Ue();
        if (!_hevcPps.TryGetValue(ppsId, out var hevcPps))
        {
            return default;
        }
        // Later segments of a picture are accepted without further parsing, with address and lsb
        // 0.
        if (!first)
        {
            return new Slice(true, 0, 0);
        }
        h.Skip(hevcPps.ExtraSliceHeaderBits);
        var sliceType = h.Ue();
        // HEVC slice types are 0 to 2.
        if (h.Failed || sliceType > 2)
        {
            return default;
        }
        var poc = 0;
        // IDR types 19 and 20 carry no POC lsb, so their lsb is 0.
        if (info.Type is not 19 and not 20 && _hevcSps.Count > 0)
        {
            var sps = _hevcSps.Values.First();
            if (hevcPps.OutputFlagPresent)
            {
                h.Bit();
            }
            if (sps.SeparateColourPlane)
            {
                h.Skip(2);
            }
            poc = (int)h.Bits(sps.Log2MaxPocLsb);
            if (h.Failed)
            {
                return default;
            }
        }
        return new Slice(true, 0, poc);
    }

    /// A slice continues the picture that precedes it only when its order does: a key picture
    /// always does, an H.264 frame_num must repeat or advance by one, and an HEVC order count
    /// may move at most 64 either way.
    private bool Continues(Slice slice, NalInfo info, int last)
    {
        if (info.IsKey)
        {
            return true;
        }
        if (_codec == VideoCodecKind.H264)
        {
            if (last < 0)
            {
                return true;
            }
            var sps = _h264Sps.Values.FirstOrDefault();
            // With Log2MaxFrameNum 4, wrap is 16, so after 15 only 15 or 0 is accepted.
            var wrap = sps is null ? 1 << 16 : 1 << sps.Log2MaxFrameNum;
            return slice.FrameNum == last || slice.FrameNum == (last + 1) % wrap;
        }
        if (last < 0 || _hevcSps.Count == 0)
        {
            return true;
        }
        var modulus = 1 << _hevcSps.Values.First().Log2MaxPocLsb;
        var gap = ((slice.FrameNum - last) % modulus + modulus) % modulus;
        return gap <= 64 || gap >= modulus - 64;
    }

    /// <summary>
    /// Derives the full POC from the slice's lsb and the previous reference's MSB and LSB.
    /// </summary>
    private int Poc(ReadOnlySpan<byte> nal, NalInfo info)
    {
        int lsb;
        int modulus;
        bool advance;
        if (_codec == VideoCodecKind.H264)
        {
            var r = new BitReader(nal[1..]);
            r.Ue();
            r.Ue();
            var pps = r.Ue();
            if (!_h264Pps.TryGetValue(pps, out var spsId) || !_h264Sps.TryGetValue(spsId, out var sps)
                || sps.PocType != 0)
            {
                // Without a known SPS using POC type 0, the order falls back to twice the decode
                // index, which keeps decode order.
                return _decodeIndex * 2;
            }
            if (sps.SeparateColourPlane)
            {
                r.Skip(2);
            }
            // Steps over frame_num, then field_pic_flag and bottom_field_flag, to reach
            // pic_order_cnt_lsb.
            r.Skip(sps.Log2MaxFrameNum);
            if (!sps.FrameMbsOnly && r.Bit() == 1)
            {
                r.Bit(); // bottom_field_flag
            }
            if (info.Type == 5)
            {
                r.Ue(); // idr_pic_id
            }
            lsb = (int)r.Bits(sps.Log2MaxPocLsb);
            modulus = 1 << sps.Log2MaxPocLsb;
            advance = info.RefIdc != 0;
            if (info.Type == 5)
            {
                // An IDR resets the reference state before the MSB is derived, so it gets POC
                // equal to its lsb.
                _prevPocMsb = 0;
                _prevPocLsb = 0;
            }
        }
        else
        {
            if (info.Type is 19 or 20)
            {
                _prevPocMsb = 0;
                _prevPocLsb = 0;
                return 0;
            }
            var r = new BitReader(nal[2..]);
            r.Bit();
            if (info.Type is >= 16 and <= 23)
            {
                r.Bit(); // no_output_of_prior_pics_flag
            }
            var pps = r.Ue();
            if (!_hevcPps.TryGetValue(pps, out var hevcPps) || _hevcSps.Count == 0)
            {
                return _decodeIndex * 2;
            }
            var sps = _hevcSps.Values.First();
            r.Skip(hevcPps.ExtraSliceHeaderBits);
            r.Ue(); // slice_type
            if (hevcPps.OutputFlagPresent)
            {
                r.Bit();
            }
            if (sps.SeparateColourPlane)
            {
                r.Skip(2);
            }
            lsb = (int)r.Bits(sps.Log2MaxPocLsb);
            modulus = 1 << sps.Log2MaxPocLsb;
            if (info.Type is >= 16 and <= 18)
            {
                // BLA pictures restart the order at their own lsb.
                _prevPocMsb = 0;
                _prevPocLsb = lsb;
                return lsb;
            }
            // Only temporal-layer-0 pictures that are neither RADL/RASL (6 to 9) nor sub-layer
            // non-reference (even types up to 14) advance the state.
            advance = info.TemporalId == 0 && info.Type is not (>= 6 and <= 9)
                && (info.Type > 14 || info.Type % 2 != 0);
        }
        // Modulus 256, previous lsb 250, new lsb 4: the drop of 246 is at least 128, so msb grows
        // by 256 and POC becomes previous msb + 260.
        var msb = _prevPocMsb;
        if (lsb < _prevPocLsb && _prevPocLsb - lsb >= modulus / 2)
        {
            msb += modulus;
        }
        else if (lsb > _prevPocLsb && lsb - _prevPocLsb > modulus / 2)
        {
            msb -= modulus;
        }
        if (advance)
        {
            _prevPocMsb = msb;
            _prevPocLsb = lsb;
        }
        return msb + lsb;
    }

    /// <summary>
    /// Positional flags set by Inspect; CanFollow lets a unit trail a started picture without
    /// ending it.
    /// </summary>
    private readonly record struct NalInfo(
        bool Valid, bool IsSlice, bool FirstSliceOfPicture, bool StartsFrame, bool CanLead,
        bool IsKey, bool ResetsOrder, bool IsParameterSet, int Type, int RefIdc, int TemporalId,
        bool CanFollow = false);

    /// <summary>
    /// PicSizeInMbs counts the full frame in macroblocks, both fields included.
    /// </summary>
    private sealed record H264Sps(int Log2MaxFrameNum, int PocType, int Log2MaxPocLsb,
        bool FrameMbsOnly, bool SeparateColourPlane, int PicSizeInMbs);

    private sealed record HevcSps(int Log2MaxPocLsb, bool SeparateColourPlane);

    private sealed record HevcPps(bool DependentSlices, bool OutputFlagPresent, int ExtraSliceHeaderBits);

    /// <summary>
    /// For HEVC, FrameNum holds the POC lsb and Address stays 0.
    /// </summary>
    private readonly record struct Slice(bool Valid, int Address, int FrameNum);
}
