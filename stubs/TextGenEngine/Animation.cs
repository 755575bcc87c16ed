// Stand-in for the maker's TextGen engine (CoreGraphics.Timeline, not here): animation rows, blocks
// and evaluators used by the widget framework's fades and slides.
using System;
using System.Collections.Generic;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.Timeline
{
    public abstract class Evaluator
    {
        /// <summary>The value at progress (0..1) given the value when the block started.</summary>
        public abstract double Evaluate(double progress, double startValue);
    }

    /// <summary>Ramps linearly from the current value to the target.</summary>
    public class LinearRamp : Evaluator
    {
        private readonly double target;
        public LinearRamp(double target) { this.target = target; }
        public override double Evaluate(double progress, double startValue) { return startValue + (target - startValue) * progress; }
    }

    /// <summary>Goes linearly from a fixed start to a fixed end.</summary>
    public class SegmentEvaluator : Evaluator
    {
        private readonly double from, to;
        public SegmentEvaluator(double from, double to) { this.from = from; this.to = to; }
        public override double Evaluate(double progress, double startValue) { return from + (to - from) * progress; }
    }

    public class Block
    {
        public enum CombineMode { union, replace }

        public Block(double start, double duration, double segment, Evaluator evaluator, CombineMode mode)
        {
            Start = start; Duration = duration; Segment = segment; Evaluator = evaluator; Mode = mode;
        }

        public double Start, Duration, Segment;
        public Evaluator Evaluator;
        public CombineMode Mode;
    }

    public abstract class Row
    {
        public delegate void RemoveNotifyHandler(Row row);

        public event RemoveNotifyHandler RemoveNotify;

        protected Row(Node target, string property) { Target = target; Property = property; }

        public Node Target { get; private set; }
        public string Property { get; private set; }
        public virtual double End { get { return double.PositiveInfinity; } }

        public abstract bool Apply(double time);
        public abstract bool IsFinished(double time);

        public void OnRemoved() { if (RemoveNotify != null) RemoveNotify(this); }
    }

    /// <summary>Animates a numeric (or boolean) property of its node through one block.</summary>
    public class ValueRow : Row
    {
        private Block block;
        private double startValue = double.NaN;
        private Node.InvalidationHandler invalidate;

        public ValueRow(Node target, string property) : base(target, property) { }

        public string Name { get; private set; }

        public void Initialize(string name, object context, Block block, bool enabled, bool clamp, Node.InvalidationHandler invalidate)
        {
            Name = name;
            this.block = block;
            this.invalidate = invalidate;
        }

        public override double End { get { return block == null ? double.PositiveInfinity : block.Start + block.Duration; } }

        public override bool IsFinished(double time) { return block != null && time >= End; }

        public override bool Apply(double time)
        {
            if (block == null || time < block.Start) return false;
            object current = DataBinding.GetProperty(Target, Property);
            double now = current is bool b ? (b ? 1 : 0) : Convert.ToDouble(current ?? 0.0);
            if (double.IsNaN(startValue)) startValue = double.IsNaN(now) ? 1.0 : now;
            double progress = block.Duration <= 0 ? 1.0 : Math.Min(1.0, (time - block.Start) / block.Duration);
            double value = block.Evaluator.Evaluate(progress * block.Segment, startValue);
            bool changed;
            DataBinding.SetProperty(Target, Property, current is bool ? (object)(value >= 0.5) : value, out changed);
            if (changed && invalidate != null) invalidate(Target, System.Drawing.RectangleF.Empty, false);
            return changed;
        }
    }
}
