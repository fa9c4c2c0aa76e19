/*
 * Drives the robot onto a tag seen through the camera named by the LessTag sensor, then turns it
 * in place to the tag's heading, as an iterator that issues one wheel command per step. The first
 * loop steers toward the tag's offset until it is within tagPrecision. The second loop rotates
 * until the heading error stays below 1 degree for 10 steps. Both loops share the staleness rule,
 * the rate-limited commands and a smoothed feedback term. Yielding true asks for another step, and
 * five stale readings in a row stop the wheels and end the iteration.
 */
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using FundamentalLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClumsyCore.Sensors.Camera;
using System.Numerics;
using ClumsyCore.Utilities;

namespace ClumsyDance.ClumsyWalk.Movements
{
    public class LessTagFinetuneKivaPose : MovementDefinition
    {

        public float tagPrecision = 10;
        public float stoppingPow = 0.5f;
        public float tagMoveSpeed = 100f;
        public float firstThAccuracy = 1;
        public float nfFac = 0.01f;
        public float dthFac = 10;
        public float thresRotAcc = 10f;
        public float thresAcc = 10;
        public float maxWSpeed = 100;
        public override IEnumerable<bool> Get()
        {
            var lesstag = Configuration.conf.layout.FindByName<Sensors.LessTag>("lesstag");
            if(lesstag == null)
            {
                throw new Exception($"No camera {lesstag}");
            }
            var lstat = (Sensors.LessTag.LessTagStat)lesstag.getStatus();
            var cam = Configuration.conf.layout.FindByName<DownCamera>(lesstag.camname);
            int fail = 0;

            double enterSpeed = 0; double lastTh = 0;
            double enterRot = 0;
            while(true)
            {
                // A reading older than 500 or with a negative tag id counts as a miss and stops
                // the wheels; any good reading resets fail, so only consecutive misses add up.
                if (!lstat.IsFresh(500)||lstat.currentID < 0)
                {
                    G.lrDriver.MoveCart(0,0);
                    fail++;
                    if(fail >= 5)
                    {
                        Console.WriteLine($"Failed, no fresh lesstag (valid={lstat.valid}, id={lstat.currentID})");
                        yield break;
                    }
                    yield return true;
                    continue;
                }
                fail = 0;
                // The camera's tag offset is put into the car frame through the camera's mount
                // pose, giving bearing ang in degrees and distance dist.
                var bias = LessMath.Transform2D(Tuple.Create(cam.x, cam.y, cam.th), Tuple.Create(lstat.biasX, lstat.biasY, lstat.biasTh));
                double ang = Math.Atan2(bias.Item2, bias.Item1) / Math.PI * 180;
                double dist = Math.Sqrt(bias.Item1 * bias.Item1 + bias.Item2 * bias.Item2);
                if (dist<tagPrecision)
                {
                    break;
                }
                // Speed grows with distance: dist 80 with stoppingPow 0.5 and tagMoveSpeed 100
                // gives (80/20)^0.5·100 = 200, which is then scaled by gaussmf of the bearing.
                double speed = Math.Pow(Math.Max(0, dist) / 20.0, (double)stoppingPow) * (double)tagMoveSpeed;
                speed *= LessMath.gaussmf(ang, (double)firstThAccuracy, 0.0);

                ang -= nfFac * lastTh;
                double dth = ang * dthFac;
                // Moves enterRot toward the target by at most thresRotAcc per step, so from 0
                // toward 35 with limit 10 it goes 10, 20, 30, 35. Speed is limited the same way by
                // thresAcc.
                enterRot -= Math.Sign(enterRot - dth) * Math.Min((double)thresRotAcc, Math.Abs(enterRot - dth));
                dth = enterRot;
                enterSpeed -= Math.Sign(enterSpeed - speed) * Math.Min((double)thresAcc, Math.Abs(enterSpeed - speed));
                speed = (float)enterSpeed;
                double l = speed + dth;
                double r = speed - dth;
                G.lrDriver.MoveCart((float)l, (float)r);
                Console.WriteLine($"l{l:0.00},r{r:0.00},t{dth:0.00}, th={ang}, d={dist}, speed={speed}");
                lastTh = ang * 0.04 + 0.96 * lastTh;
                yield return true;
            }
            Console.WriteLine("caliberation dist done");
            double lastDth = 0;
            int streak = 0;
            enterRot = 0;
            fail = 0;
            while (true)
            {
                if (!lstat.IsFresh(500) || lstat.currentID < 0)
                {
                    G.lrDriver.MoveCart(0, 0);
                    streak = 0;
                    fail++;
                    if (fail >= 5)
                    {
                        Console.WriteLine($"Failed, no fresh lesstag while turning (valid={lstat.valid}, id={lstat.currentID})");
                        yield break;
                    }
                    yield return true;
                    continue;
                }
                fail = 0;
                // Heading error now comes from the tag offset composed with the LessTag sensor's
                // own mount pose, not the camera's.
                var bias = LessMath.Transform2D(Tuple.Create(lesstag.x, lesstag.y, lesstag.th), Tuple.Create(lstat.biasX, lstat.biasY, lstat.biasTh));
                double dth = bias.Item3;
                // Wraps the angle into about ±180 degrees, e.g. 350 becomes 350 − 1·360 = −10.
                dth -= Math.Round(dth / 360) * 360;
                var odth = dth;
                if (Math.Abs(dth) < 1)
                {
                    streak++;
                    // Yields false after 10 consecutive readings under 1 degree; a larger error or
                    // a stale reading resets the streak, and the loop keeps running if iteration
                    // continues.
                    if (streak == 10)
                    {
                        G.lrDriver.MoveCart(0,0);
                        Console.WriteLine("Turn done");
                        yield return false;
                    }
                }
                else
                    streak = 0;
                dth -= nfFac * lastDth;
                double rot = dth * dthFac;
                enterRot -= Math.Sign(enterRot - rot) * Math.Min((double)thresRotAcc, Math.Abs(enterRot - rot));
                rot = enterRot;
                if (Math.Abs(rot) > maxWSpeed)
                {
                    rot = Math.Sign(rot) * maxWSpeed;
                }
                double l = rot;
                double r = -rot;
                // Rebuilds the bearing from the clamped wheel commands, which equals rot / dthFac,
                // so the smoothed term follows what was actually sent; the wheel values are then
                // truncated to int.
                dth = (l - r) / 2.0 /dthFac;
                G.lrDriver.MoveCart((int)l, (int)r);
                Console.WriteLine($"l{l:0.00},r{r:0.00},t{rot:0.00},odth{odth:0.00}, dth{dth:0.00}");
                lastDth = dth * 0.04 + 0.96 * lastDth;
                yield return true;
            }
        }
    }
}
