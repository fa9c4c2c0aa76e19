/*
 * Caches reflection handles to particular methods in static read-only fields, so later code can
 * read them without repeating the lookup. The static constructor fills them once, before the class
 * is first used. It asks each target type for a public method by name and exact parameter list,
 * and stores the result as a MethodBase. Several detector types expose DetectAll with identical
 * parameter types, so each lookup depends on naming the right declaring type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace OnMethodBoundaryAspectCompile
{
    #region MethodInfos

    /// <summary>
    /// Static, so one set of cached handles is shared by every caller in the process.
    /// </summary>
    public static class MethodInfos {

        

        public readonly static MethodBase _methodInfo_5A0DCD79CA131943BD368D2E31F4585A8794F5309BF56C3162B873F60DAEDED4;

        public readonly static MethodBase _methodInfo_B02CF1C03A205B53A4D732FE441E99E6637721CF28B15540F353EB722D9BFFED;

        public readonly static MethodBase _methodInfo_C9CE2C9BBE6CD1BDA56EF7437F185467C4B8240E19E0FC7D06D895BA07D766F6;

        public readonly static MethodBase _methodInfo_D22924322A2A84E07898BA8CAB2A531243B5D18E5757B9C51064E77A9FC10B87;

        public readonly static MethodBase _methodInfo_9232F35A22BCAFEFE093E2CA220EC07C2B576AB8A68C04BB7209E45D5857DAAF;

        public readonly static MethodBase _methodInfo_6C026A14459634DAD39A9A87C7B72892EABA2D27F3879E36C903DD26EE430A5D;

        public readonly static MethodBase _methodInfo_51E4E9326E9BEB4DB53A497AAA28493452CCE5F63B8652D7E8F1B759E1606F01;

        /// <summary>
        /// The runtime runs this once before any field is read. If a lookup throws, the class fails
        /// to initialize and every later access throws TypeInitializationException.
        /// </summary>
        static MethodInfos() {
            // An empty Type array selects only the overload of Get that takes no parameters.
            _methodInfo_5A0DCD79CA131943BD368D2E31F4585A8794F5309BF56C3162B873F60DAEDED4 = (MethodBase) typeof(ClumsyDance.ClumsyDance.Movements.TopHatFollowing).GetMethod("Get", 
                new Type[] {});

            // The five types must match the declared parameters exactly and in order; otherwise
            // GetMethod returns null and this field stays null instead of throwing.
            _methodInfo_B02CF1C03A205B53A4D732FE441E99E6637721CF28B15540F353EB722D9BFFED = (MethodBase) typeof(ClumsyDance.ClumsyDance.Detectors.Cam3dDetectShelf).GetMethod("DetectWithGuess", 
                new Type[] {
                    typeof(String),
                    typeof(ClumsyCore.Utilities.LineSegment),
                    typeof(ClumsyCore.Utilities.CoordinateSystem),
                    typeof(ClumsyCore.Utilities.CoordinateSystem),
                    typeof(List<ClumsyDance.ClumsyWalk.Detectors.DetectFilter>)});

            // Same declaring type as above, but a different method with a three-parameter
            // signature.
            _methodInfo_C9CE2C9BBE6CD1BDA56EF7437F185467C4B8240E19E0FC7D06D895BA07D766F6 = (MethodBase) typeof(ClumsyDance.ClumsyDance.Detectors.Cam3dDetectShelf).GetMethod("DetectAll", 
                new Type[] {
                    typeof(String),
                    typeof(ClumsyCore.Utilities.CoordinateSystem),
                    typeof(List<ClumsyDance.ClumsyWalk.Detectors.DetectFilter>) });

            _methodInfo_D22924322A2A84E07898BA8CAB2A531243B5D18E5757B9C51064E77A9FC10B87 = (MethodBase) typeof(ClumsyDance.ClumsyDance.Detectors.Cam3dDetectTray).GetMethod("DetectAll", 
                new Type[] {
                    typeof(String),
                    typeof(ClumsyCore.Utilities.CoordinateSystem),
                    typeof(List<ClumsyDance.ClumsyWalk.Detectors.DetectFilter>)});

            // Shares the parameter list of the two lookups around it, so only the typeof target
            // decides which DetectAll is cached.
            _methodInfo_9232F35A22BCAFEFE093E2CA220EC07C2B576AB8A68C04BB7209E45D5857DAAF = (MethodBase) typeof(ClumsyDance.ClumsyDance.Detectors.Lidar2dDetect2LegTray).GetMethod("DetectAll", 
                new Type[] {
                    typeof(String),
                    typeof(ClumsyCore.Utilities.CoordinateSystem),
                    typeof(List<ClumsyDance.ClumsyWalk.Detectors.DetectFilter>)});

            _methodInfo_6C026A14459634DAD39A9A87C7B72892EABA2D27F3879E36C903DD26EE430A5D = (MethodBase) typeof(ClumsyDance.ClumsyDance.Detectors.Lidar2dDetect3LegTray).GetMethod("DetectAll", 
                new Type[] {
                    typeof(String),
                    typeof(ClumsyCore.Utilities.CoordinateSystem),
                    typeof(List<ClumsyDance.ClumsyWalk.Detectors.DetectFilter>)});


        }


    }

    #endregion
}
