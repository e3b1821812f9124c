namespace App.Game
{
    public sealed partial class IdlePostureDirector
    {
        /// <summary>次の姿勢を選ぶ。有効で手が空いていて、今の姿勢と最近選んだものを除く。無ければ-1。</summary>
        public int Select()
        {
            int n = 0;
            for (int i = 0; i < Table.Length; i++)
                if (Candidate(i)) n++;
            if (n == 0) return -1;
            int r = _rng.Next(n);
            for (int i = 0; i < Table.Length; i++)
            {
                // r counts down over candidates only. For example, n = 3 and r = 1 return the
                // second candidate. Both loops must see the same Candidate results.
                if (!Candidate(i) || r-- > 0) continue;
                // 古いほうから押し出して覚える。
                _recent[1] = _recent[0];
                _recent[0] = i;
                return i;
            }
            return -1;
        }

        bool Candidate(int i)
            => i != Index && IsEntryEnabled(i) && !Conflicts(i) && _recent[0] != i && _recent[1] != i;
    }
}
