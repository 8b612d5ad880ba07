/*
 * Animation for GridLength values, such as grid row or column sizes, that interpolates linearly
 * from From to To with the clock's progress.
 */
using System;





using System.Windows.Media.Animation;

using System.Windows;

  
    public class GridLengthAnimation : AnimationTimeline
    {
        public override Type TargetPropertyType
        {
            get
            { return typeof(GridLength); }
        }

        public GridLength From
        {
            get { return (GridLength)GetValue(FromProperty); }
            set { SetValue(FromProperty, value); }
        }

        public GridLength To
        {
            get { return (GridLength)GetValue(ToProperty); }
            set { SetValue(ToProperty, value); }
        }

        public override object GetCurrentValue(object defaultOriginValue, object
        defaultDestinationValue, AnimationClock animationClock)
        {
            // Example: From 200, To 0, progress 0.25 gives 0.75 × 200 + 0 = 150. The unit comes
            // from From when shrinking and from To otherwise; the default origin and destination
            // values are ignored.
            double animationProgress = animationClock.CurrentProgress.Value;

            double fromVal = From.Value;
            double toVal = To.Value;
            if (fromVal > toVal)
                return new GridLength((1 - animationProgress) * (fromVal - toVal) + toVal, From.GridUnitType);
            else
                return new GridLength(animationProgress * (toVal - fromVal) + fromVal, To.GridUnitType);
        }
        /// <summary>
        /// Freezable needs this factory to clone the animation.
        /// </summary>
        protected override System.Windows.Freezable CreateInstanceCore()
        {
            return new GridLengthAnimation();
        }
        // 定义依赖属性  
        public static readonly DependencyProperty
            FromProperty = DependencyProperty.Register("From", typeof(GridLength),
            typeof(GridLengthAnimation));
        public static readonly DependencyProperty
            ToProperty = DependencyProperty.Register("To", typeof(GridLength),
            typeof(GridLengthAnimation));
    }
