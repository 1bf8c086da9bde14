namespace PritaTia
{
    // 列表里的一行：本地曲目 / MIDI 文件 / 口琴曲谱 / 云端曲目 / 分组标题
    public class SongEntry
    {
        public string Title = "";
        public string Sub = "";
        public string Badge = "";
        public CloudItem FromCloud;        // 云端曲目的记录；本地行为 null
        public bool IsGroupHeader;
        public string GroupName = "";
        public int GroupCount;
        public string SpeedTag = "";       // 速度体检：偏快 / 很快 / 危险（空=正常）
        public int SpeedLevel;
        public string Dir = "";            // 曲库里的曲目文件夹
        public string MidiPath = "";       // 原始 .mid 文件
        public string ScorePath = "";      // 口琴曲谱 .txt

        public override string ToString() { return Title; }
    }
}
