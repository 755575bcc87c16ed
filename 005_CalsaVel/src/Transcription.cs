/*
 * Models time positions compared only by their Nanos value, inclusive ranges over them, and a list
 * that stores ranges without overlap. TimeCode takes its frame fields from the host Timecode type
 * and formats itself through it, while every comparison and equality test looks at Nanos alone.
 * RangeList.Add first has SplitRange cut the new range at every boundary it holds, then keeps only
 * the pieces that touch no stored range. IsInRanges and the enumerator read the stored list in
 * insertion order.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Core;

public class Range
{
	public TimeCode Start { get; set; }
	public TimeCode End { get; set; }
    public string ID { get; set; }
	public CalsaVel.Vegas.TrackEvent TrackEvent { get; set; }

	public Range(TimeCode start, TimeCode end, string id, CalsaVel.Vegas.TrackEvent trackEvent = null)
	{
		Start = start;
		End = end;
        ID = id;
        TrackEvent = trackEvent;
    }

    /// <summary>
    /// Both ends are inclusive, so a value equal to End is contained.
    /// </summary>
    public bool Contains(TimeCode value)
	{
		return value >= Start && value <= End;
	}

	public bool Overlaps(Range other)
	{
		// Inclusive as well, so [0,10] and [10,20] count as overlapping because they share 10.
		return Start <= other.End && other.Start <= End;
	}

	public bool IsCoveredBy(Range other)
	{
		// True when this range lies inside other, with equal ends allowed.
		return Start >= other.Start && End <= other.End;
	}

	public override string ToString()
	{
		return $"Range ID: {ID}, [{Start}, {End}]";
	}
}

public class RangeList : IEnumerable
{
	private List<Range> _ranges;
	/// <summary>
	/// A SortedSet, so a boundary with the same Nanos as one already held is added only once.
	/// </summary>
	private SortedSet<TimeCode> _boundaries;

	public RangeList()
	{
		_ranges = new List<Range>();
		_boundaries = new SortedSet<TimeCode>();
	}

	/// <summary>
	/// With no boundaries held, [0,30] yields the single piece [0,29]; with a stored [10,19] and no
	/// other boundaries, [0,30] yields [0,9], [10,18] and [19,29].
	/// </summary>
	public List<Range> SplitRange(Range newRange)
	{
		var newlySplit = new List<Range>();
		// Collect all boundaries.
		foreach (var range in _ranges)
		{
			_boundaries.Add(range.Start);
			_boundaries.Add(range.End);
		}
		_boundaries.Add(newRange.Start);
		_boundaries.Add(newRange.End);

		// Convert boundaries to a sorted list.
		var sortedBoundaries = new List<TimeCode>(_boundaries);
		sortedBoundaries.Sort();

		// Generate new non-overlapping ranges.
		for (int i = 1; i < sortedBoundaries.Count; i++)
		{
            TimeCode last = sortedBoundaries[i - 1];
            // Subtracting one Nanos unit stops each piece just before the next boundary, so
            // neighbouring pieces share no endpoint that the inclusive Overlaps would treat as
            // overlap.
            TimeCode current = sortedBoundaries[i] - TimeCode.FromTimecode(CalsaVel.Vegas.Timecode.FromNanos(1));
            // Only pieces that lie inside the new range are returned, including pieces that cover
            // stored ranges; Add filters those out.
            if (last >= newRange.Start && current <= newRange.End)
			{
                newlySplit.Add(new Range(last, current, newRange.ID, newRange.TrackEvent));
            }
		}
		return newlySplit;
	}

	/// <summary>
	/// Any piece that touches a stored range at even one point is dropped, so stored ranges are
	/// never changed and no two ranges added here overlap; with stored [10,19], adding [0,30] keeps
	/// only [0,9].
	/// </summary>
	public void Add(Range newRange)
	{
		var newlySplitRanges = SplitRange(newRange);
		// Filter out ranges that overlap with existing ranges in the original list.
		foreach (var newRanges in newlySplitRanges)
		{
			bool overlap = false;
			foreach (var range in _ranges)
			{
				if (range.Overlaps(newRanges))
				{
					overlap = true;
					break;
				}
			}

			if (!overlap)
			{
				_ranges.Add(newRanges);
			}
		}
	}

	public bool IsInRanges(TimeCode value)
	{
		// Linear scan over the stored ranges, using inclusive ends.
		foreach (var range in _ranges)
		{
			if (range.Contains(value))
				return true;
		}
		return false;
	}

	public void PrintRanges()
	{
		Console.WriteLine("Ranges in RangeList:");
		foreach (var range in _ranges)
		{
			Console.WriteLine(range);
		}
	}

    public IEnumerator GetEnumerator()
    {
        foreach (var range in _ranges)
        {
            yield return range;
        }
    }
}

[Serializable]
public class TimeCode : IComparable<TimeCode>
{
	public long FrameCount { get; set; }
	public double FrameRate { get; set; }
	public long Nanos { get; set; }

	/// <summary>
	/// Formatted from Nanos alone through the host Timecode; FrameCount and FrameRate play no part.
	/// </summary>
	public string Text => FormatTimeCode();

	public TimeCode()
	{
		Nanos = 0;
		FrameCount = 0;
		FrameRate = 0;
	}

	public TimeCode(long nanos, long frameCount, double frameRate)
	{
		Nanos = nanos;
		FrameCount = frameCount;
		FrameRate = frameRate;
	}

	private string FormatTimeCode()
	{
		var timecode = CalsaVel.Vegas.Timecode.FromNanos(Nanos);
		return timecode.ToPositionString();
	}

	public static TimeCode FromTimecode(CalsaVel.Vegas.Timecode timecode)
	{
		return new TimeCode
		{
			FrameCount = timecode.FrameCount,
			FrameRate = timecode.FrameRate,
			Nanos = timecode.Nanos
		};
	}

	public static TimeCode FromNanos(long nanos)
	{
		return FromTimecode(CalsaVel.Vegas.Timecode.FromNanos(nanos));
	}

	public static TimeCode FromNanos(long nanos, double frameRate)
	{
		// FrameCount is truncated toward zero: nanos 25,000,000 at rate 30 gives 2.5 × 30 = 75.
		return new TimeCode(nanos, (long)(nanos / 1e7 * frameRate), frameRate);
	}

	public override string ToString()
	{
		return Text;
	}

	public int CompareTo(TimeCode other)
	{
		// A null other sorts before any instance; two values with equal Nanos compare equal even
		// when their frame rates differ.
		if (other == null) return 1;
		return this.Nanos.CompareTo(other.Nanos);
	}

	public static TimeCode operator +(TimeCode timeCode1, TimeCode timeCode2)
	{
		if (timeCode1 == null || timeCode2 == null)
			throw new ArgumentNullException("Both TimeCode objects must be non-null");

		// FrameCount and Nanos are summed, and the larger frame rate is kept: 24 and 30 give 30.
		var newFrameRate = timeCode1.FrameRate;
        if (timeCode1.FrameRate != timeCode2.FrameRate)
		{
			newFrameRate = timeCode1.FrameRate > timeCode2.FrameRate ? timeCode1.FrameRate : timeCode2.FrameRate;
		}

		return new TimeCode
		{
			FrameCount = timeCode1.FrameCount + timeCode2.FrameCount,
            FrameRate = newFrameRate,
            Nanos = timeCode1.Nanos + timeCode2.Nanos
		};
	}

	public static TimeCode operator -(TimeCode timeCode1, TimeCode timeCode2)
	{
		if (timeCode1 == null || timeCode2 == null)
			throw new ArgumentNullException("Both TimeCode objects must be non-null");

		var newFrameRate = timeCode1.FrameRate;
		if (timeCode1.FrameRate != timeCode2.FrameRate)
		{
			newFrameRate = timeCode1.FrameRate > timeCode2.FrameRate ? timeCode1.FrameRate : timeCode2.FrameRate;
		}

		return new TimeCode
		{
			FrameCount = timeCode1.FrameCount - timeCode2.FrameCount,
			FrameRate = newFrameRate,
			Nanos = timeCode1.Nanos - timeCode2.Nanos
		};
	}

	public static bool operator >(TimeCode timeCode1, TimeCode timeCode2)
	{
		// The relational operators throw on a null operand, unlike == and !=, which accept null.
		if (timeCode1 == null || timeCode2 == null)
			throw new ArgumentNullException("Both TimeCode objects must be non-null");

		if (timeCode1.Nanos > timeCode2.Nanos)
            return true;
		return false;
	}

	public static bool operator <(TimeCode timeCode1, TimeCode timeCode2)
	{
		if (timeCode1 == null || timeCode2 == null)
			throw new ArgumentNullException("Both TimeCode objects must be non-null");

		if (timeCode1.Nanos < timeCode2.Nanos)
		    return true;
		return false;
	}

	public static bool operator <=(TimeCode timeCode1, TimeCode timeCode2)
	{
		if (timeCode1 == null || timeCode2 == null)
			throw new ArgumentNullException("Both TimeCode objects must be non-null");

        if (timeCode1.Nanos <= timeCode2.Nanos)
            return true;
        return false;
    }

	public static bool operator >=(TimeCode timeCode1, TimeCode timeCode2)
	{
		if (timeCode1 == null || timeCode2 == null)
			throw new ArgumentNullException("Both TimeCode objects must be non-null");

		if (timeCode1.Nanos >= timeCode2.Nanos)
			return true;
		return false;
	}

	public static bool operator ==(TimeCode timeCode1, TimeCode timeCode2)
	{
		// Both null gives true, since the two lifted nulls are equal; only one null gives false.
		return timeCode1?.Nanos == timeCode2?.Nanos;
	}

	public static bool operator !=(TimeCode timeCode1, TimeCode timeCode2)
	{
		return timeCode1?.Nanos != timeCode2?.Nanos;
	}

	public bool Equals(TimeCode other)
	{
		// A null other gives false, because a long never equals null.
		return Nanos == other?.Nanos;
	}

	public override bool Equals(object obj)
	{
		if (obj == null)
			return false;

		if (obj is TimeCode)
			return Equals((TimeCode)obj);

		return false;
	}

	public override int GetHashCode()
	{
		return 0;
	}
}
