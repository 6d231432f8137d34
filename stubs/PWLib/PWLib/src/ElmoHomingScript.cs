// Stands in for PWLib's homing script of an L-Mount axis: it jogs forward until the region (home)
// sensor is on, then on to the next index mark, where the drive sets its position to SetMotorTicks.
using System;
using System.Collections;
using System.Diagnostics;
using PWLib.Maths;
using PWLib.Scripting;

namespace PWLib.Hardware.Elmo
{
    public enum ElmoHomingScriptState { Idle, SearchingRegionSensor, SearchingIndexMark, Succeeded, Failed }

    public class ElmoHomingScript : YieldScript
    {
        readonly ElmoCommSession _axis;

        public event Action<string> ReportStatus;
        public ElmoHomingScriptState State { get; private set; } = ElmoHomingScriptState.Idle;
        public string ErrorMessage;

        public double AccelDegsPerSecSqr = 1.0;
        public double VelDegsPerSec = 1.0;
        public int RegionSensorInput = 1;
        public double RegionSensorPositiveSearchDistDegs = 95.0;
        public double RegionSensorSearchTimeoutSec = 240.0;
        public double IndexMarkSearchDistDegs = 10.0;
        public double IndexMarkSearchTimeoutSec = 30.0;
        public int SetMotorTicks;

        public ElmoHomingScript(ElmoCommSession axis)
        {
            _axis = axis;
        }

        public void SetLMountAltitudeDefaultSettings()
        {
            RegionSensorInput = 1;
            RegionSensorPositiveSearchDistDegs = 95.0;
            IndexMarkSearchDistDegs = 10.0;
        }

        public void SetLMountAzimuthDefaultSettings()
        {
            RegionSensorInput = 1;
            RegionSensorPositiveSearchDistDegs = 370.0;
            IndexMarkSearchDistDegs = 10.0;
        }

        bool InRegion() => (_axis.GetInt("IP") & (1 << (15 + RegionSensorInput))) != 0;

        void Fail(string message)
        {
            _axis.SendCommand("ST");
            _axis.SetValue("HM[1]", 0);
            ErrorMessage = message;
            State = ElmoHomingScriptState.Failed;
            ReportStatus?.Invoke(message);
        }

        /// <summary>Fails the search once the axis, at position, has gone further than distDegs from start or searched longer than timeoutSec.</summary>
        bool SearchFailed(string what, int position, int start, Stopwatch timer, double distDegs, double timeoutSec, double countsPerDeg)
        {
            if (Math.Abs(position - start) > distDegs * countsPerDeg) Fail($"{what} not found within {distDegs}°");
            else if (timer.Elapsed.TotalSeconds > timeoutSec) Fail($"{what} not found within {timeoutSec:0.0} s");
            else return false;
            return true;
        }

        protected override IEnumerator Main()
        {
            AddCancelHandler(() =>
            {
                Fail("Cancelled");
            });
            double countsPerDeg = _axis.GetDouble("CA[18]") / 360.0;
            int vel = MathUtil.RoundInt(VelDegsPerSec * countsPerDeg);
            _axis.SetValue("AC", MathUtil.RoundInt(AccelDegsPerSecSqr * countsPerDeg));
            _axis.SetValue("DC", MathUtil.RoundInt(AccelDegsPerSecSqr * countsPerDeg));
            _axis.SetValue("SD", MathUtil.RoundInt(AccelDegsPerSecSqr * countsPerDeg));

            State = ElmoHomingScriptState.SearchingRegionSensor;
            ReportStatus?.Invoke("Searching for the region sensor");
            int start = _axis.GetInt("PX");
            var timer = Stopwatch.StartNew();
            if (!InRegion())
            {
                _axis.SetValue("JV", vel);
                _axis.SendCommand("BG");
            }
            while (!InRegion())
            {
                if (SearchFailed("Region sensor", _axis.GetInt("PX"), start, timer, RegionSensorPositiveSearchDistDegs, RegionSensorSearchTimeoutSec, countsPerDeg)) yield break;
                yield return null;
            }

            State = ElmoHomingScriptState.SearchingIndexMark;
            ReportStatus?.Invoke("Region sensor found; searching for the index mark");
            _axis.SetValue("HM[2]", SetMotorTicks); // position given to the index mark
            _axis.SetValue("HM[3]", 3);             // trigger: index
            _axis.SetValue("HM[4]", 2);             // then stop
            _axis.SetValue("HM[5]", 0);             // absolute position
            _axis.SetValue("HM[1]", 1);             // arm
            _axis.SetValue("JV", vel);
            _axis.SendCommand("BG");
            start = _axis.GetInt("PX");
            timer.Restart();
            // PX is read before HM[1]: a mark captured in between ends the search as found, not judged from the redefined PX
            for (int position = start; _axis.GetInt("HM[1]") != 0; position = _axis.GetInt("PX"))
            {
                if (SearchFailed("Index mark", position, start, timer, IndexMarkSearchDistDegs, IndexMarkSearchTimeoutSec, countsPerDeg)) yield break;
                yield return null;
            }
            while (_axis.GetInt("DV[2]") != 0)
            {
                yield return null;
            }
            State = ElmoHomingScriptState.Succeeded;
            ReportStatus?.Invoke($"Home found; position set to {SetMotorTicks}");
        }
    }
}
