/*
 * Models a work interval as a start time of day plus a whole number of step units, where each step
 * is one of the StepType durations. The end time is derived from start, step and length. Setting
 * the end recomputes the length instead, so ends fall on whole units. Static and instance helpers
 * test overlap, pick the coarsest step fitting both ends, and format display text.
 */
using System;

namespace Common
{
  public class Shift {
    public DTime DBStart {
      get {
        return new DTime(new DateTime(Start.Ticks));
      }
    }
    public uint DBStep {
      get {
        return (uint)Step;
      }
    }
    public uint DBLength {
      get {
        return Length;
      }
    }

    /// <summary>
    /// Intervals are half-open, so a shift ending at 10:00 does not conflict with one starting at
    /// 10:00. A null shift counts as a conflict.
    /// </summary>
    public static bool Conflicted(Shift s1, Shift s2) {
      bool res = true;
      if (s1 != null && s2 != null && s1.StartTime <= s1.EndTime &&
        s2.StartTime <= s2.EndTime) {
        res = !(s1.EndTime <= s2.StartTime || s2.EndTime <= s1.StartTime);
      }
      return res;
    }
    
    public Shift Copy {
      get {
        return new Shift(step_, start_, length_);
      }
    }
    public string UnitsInfo {
      get {
        return string.Format("{0}U", Length);
      }
    }
    public string LengthInfo {
      get {
        return string.Format("{0}U by {1}", Length, StepType.Steps[step_].Name);
      }
    }
    public string Info { 
      get {
        return string.Format("{0} - {1}, {2}U by {3}", DTime.ToPM_AM_Time(StartTime), DTime.ToPM_AM_Time(EndTime),
          Length, StepType.Steps[step_].Name);
      } 
    }
    public string IntervalInfo {
      get {
        return string.Format("{0} - {1}", DTime.ToPM_AM_Time(StartTime), DTime.ToPM_AM_Time(EndTime));
      }
    }
    private TimeSpan start_ = new TimeSpan(0, 0, 0);
    private StepType.Type step_ = StepType.Type.Minute15;
    private uint length_ = 0;
    public TimeSpan StartTime { get { return start_; } }
    /// <summary>
    /// Returns the longest step that divides both start and end exactly, or null if none does. For
    /// 9:00 to 10:30, 15 and 30 minutes fit but an hour does not, so 30 Minute is chosen. The
    /// zero-length step is skipped to avoid dividing by zero.
    /// </summary>
    public StepType AvailableStep { 
      get {
        StepType.Type res = StepType.Type.None;
        foreach (StepType st in StepType.Steps.Values) {
          if (st.Time.Ticks == 0) continue;
          if (Start.Ticks % st.Time.Ticks == 0 && EndTime.Ticks % st.Time.Ticks == 0) {
            if (res == StepType.Type.None) {
              res = st.TypeId;
            } else if (StepType.Steps[res].Time < st.Time) {
              res = st.TypeId;
            }
          }
        }
        return res == StepType.Type.None ? null : StepType.Steps[res];
      }
    }
    public TimeSpan FullTime {
      get {
        // Length times the step's duration. With the zero-length step this is zero, so EndTime
        // equals StartTime.
        return new TimeSpan(StepType.Steps[step_].Time.Ticks * length_);
      }
    }
    public TimeSpan EndTime { 
      get {
        return StartTime + FullTime;
      }
      set {
        // A step of no length (Unknown) gives no unit count, so the length stays.
        long step = StepType.Steps[step_].Time.Ticks;
        // The division truncates. With 15-minute steps, an end 40 minutes after the start gives
        // length 2, so EndTime then reads back as start plus 30 minutes.
        if (step > 0) length_ = (uint)((value - start_).Ticks / step);
      }
    }
    public TimeSpan Start { 
      get { return start_; }
      set {
        start_ = value;
      }
    }
    // length in Step units
    public uint Length {
      get {
        return length_;
      }
      set {
        length_ = value;
      }
    }
    public StepType.Type Step { 
      get { return step_; }
      set { step_ = value; }
    }
    public Shift(StepType.Type step, TimeSpan start, uint length) { 
      step_ = step; 
      start_ = start; 
      length_ = length; 
    }
  }
}
