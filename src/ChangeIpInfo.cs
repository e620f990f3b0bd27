/*
 * Holds one pending IP change for a device. The BootpInfoDevice with the new address is fixed at
 * construction and is only readable afterwards. An integer request state, an untyped device object
 * and a boxed start time can all be changed through properties.
 */
using System;
using System.Windows.Forms;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    /// <summary>
    /// Bootp設定情報クラス
    /// </summary>
	public class ChangeIpInfo
	{
		#region 属性
        protected BootpInfoDevice m_pNewIpAddr;         //!< 変更情報
        protected int m_nBootpIpChangeState;            //!< 変更要求状態
        /// <summary>
        /// Stays null after either constructor until BootpDeviceInfo is assigned; the object is
        /// stored as given, with no type check.
        /// </summary>
        protected object m_pDeviceStructure;            //!< デバイス情報
        /// <summary>
        /// Typed as System.ValueType, so it takes any boxed value type or null. Both constructors
        /// leave it null until ReqStartDateTime is set.
        /// </summary>
        protected System.ValueType m_ReqStartDate;      //!< Ip変更受付開始日
        /// <summary>
        /// IPアドレスを取得する
        /// </summary>
        public BootpInfoDevice IpAddr
        {
			get{ return m_pNewIpAddr; }
        }

        /// <summary>
        /// Ipの状態要求を読み書きします
        /// </summary>
        public int BootpIpChangeState
        {
			get{ return m_nBootpIpChangeState; }
			set{ m_nBootpIpChangeState = value;}
        }

        /// <summary>
        /// デバイス情報を読み書きします
        /// </summary>
        public object BootpDeviceInfo
        {
			get{ return m_pDeviceStructure; }
			set{ m_pDeviceStructure = value;}
        }

        /// <summary>
        /// Ip変更受付開始日時要求を読み書きします
        /// </summary>
        public System.ValueType ReqStartDateTime
        {
			get{ return m_ReqStartDate; }
			set{ m_ReqStartDate = value;}
        }
		#endregion

		#region 機能
		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="newIpAddr"></param>
		public ChangeIpInfo(BootpInfoDevice newIpAddr, int nState)
		{
			m_pNewIpAddr = newIpAddr;
            m_nBootpIpChangeState = nState;
			m_ReqStartDate = null;
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="newIpAddr"></param>
		public ChangeIpInfo(BootpInfoDevice newIpAddr)
		{
			m_pNewIpAddr = newIpAddr;
            // With no explicit state given, the request starts as eErrorCode.Cancel.
            m_nBootpIpChangeState = (int)eErrorCode.Cancel;
			m_ReqStartDate = null;
		}

		#endregion
	}//public class ChangeIpInfo
}
