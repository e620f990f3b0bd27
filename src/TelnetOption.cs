namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    /// <summary>
    /// TELNETオプション交渉の状態 (ProtocolTelnetがロックして読み書きする)
    /// </summary>
    public class TelnetOption
    {
        /// <summary>最後に申し出たオプション</summary>
        public byte _option;
        /// <summary>サーバーの応答 true:許可(DO) false:拒否(DONT)</summary>
        public bool _allowOption;
        /// <summary>応答を受信した</summary>
        public bool _responsed;
    }
}
