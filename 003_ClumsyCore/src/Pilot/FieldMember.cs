using FundamentalLib;
using System;
using System.Net.Sockets;

namespace ClumsyCore.Pilot
{
    [AttributeUsage(AttributeTargets.Field|AttributeTargets.Property)]
    public class FieldMember : Attribute
    {
        /// <summary>
        /// 字段的描述信息
        /// </summary>
        public string desc = "";
        /// <summary>
        /// 是否上传到中控
        /// </summary>
        public bool upload = false;
        /// <summary>
        /// 上传间隔，0=每次更新皆上传。1<=*<=100，为泰勒隔帧抽样。
        /// </summary>
        public int uploadInterval = 0;
    }
}
