using System;

namespace ValtaVex
{
    /// <summary>
    /// An ID-card read together with the person it is linked to. The length limits are the ones
    /// noted on each field.
    /// </summary>
    public class IDCard
    {
        /// <summary>
        /// 表ID号
        /// </summary>
        public int id;
        public long consumerId;
        /// <summary>
        /// 姓名
        /// 最大42个字符
        /// </summary>
        public string name;
        /// <summary>
        /// 性别
        /// 0=未知，1=男，2=女
        /// </summary>
        public int sex;
        /// <summary>
        /// 民族代码
        /// 参考文件：GAT 321.5-2005 中华人民共和国公共安全行业标准《居民身份证副本规范 第5部分：民族代码》
        /// </summary>
        public int nation;
        /// <summary>
        /// 出生日期
        /// </summary>
        public DateTime birthday;
        /// <summary>
        /// 地址
        /// 最大70个字符
        /// </summary>
        public string address;
        /// <summary>
        /// 身份证号
        /// 身份证号码，按照顺序编码加权计算法计算出的18位数，最大36个字符
        /// </summary>
        public string idcardNo;
        /// <summary>
        /// 身份证序列号
        /// 最大40个字符
        /// </summary>
        public string idcardUID;
        /// <summary>
        /// 发证机关
        /// 最大30个字符
        /// </summary>
        public string issueOffice;
        /// <summary>
        /// 有效期起始时间
        /// </summary>
        public DateTime expiresStart;
        /// <summary>
        /// 有效期结束时间，当为长期有效时，设置为“99991231”
        /// </summary>
        public DateTime expiresEnd;
        /// <summary>
        /// 证件类型
        /// 0=身份证 1=军官证 2=居留证 3=护照 ……
        /// </summary>
        public int idType;
        /// <summary>
        /// 照片
        /// </summary>
        public string photo;
        /// <summary>
        /// 刷卡时间
        /// </summary>
        public DateTime addTime;
    }
}
