using FundamentalLib;
using System;
using System.Net.Sockets;

namespace ClumsyCore.Pilot
{
    /// <summary>
    /// The pilot's FieldMember is the core one (desc, upload), so the Status panel and /getStat
    /// find the fields it marks.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field|AttributeTargets.Property)]
    public class FieldMember : ClumsyCore.FieldMember
    {
        /// <summary>
        /// 上传间隔，0=每次更新皆上传。1<=*<=100，为泰勒隔帧抽样。
        /// </summary>
        public int uploadInterval = 0;
    }
}
