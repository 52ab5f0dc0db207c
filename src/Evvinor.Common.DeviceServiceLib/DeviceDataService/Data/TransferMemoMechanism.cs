using System;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService.Data
{
    /// <summary>
    /// A memo change with its duplicate-matching keys. Memo and OldMemo are typed views of ItemData and OldItemData.
    /// </summary>
    [Serializable]
    public class TransferMemoMechanism : TransferMechanism
    {
        public TransferMemoMechanism(MemoItem memo, string body, DateTime createTime, DateTime lastTime)
        {
            ItemData = memo;
            Body = body;
            CreateTime = createTime;
            LastTime = lastTime;
        }

        public MemoItem Memo
        {
            get { return ItemData as MemoItem; }
            set { ItemData = value; }
        }

        public MemoItem OldMemo
        {
            get { return OldItemData as MemoItem; }
            set { OldItemData = value; }
        }

        public string Body { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime LastTime { get; set; }
    }
}
