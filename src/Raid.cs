/*
 * The server's authoritative raid (RaidState), its checkpoint file (RaidStore) and the client's
 * snapshot ordering (SnapshotOrder), as Plugin uses them. Times are in seconds on Plugin's Now
 * clock; the checkpoint keeps the time left and the UTC time of the save, so a restart takes the
 * downtime off the timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Roguenarok.Foundation
{
    public enum RaidPhase { Waiting, Preparing, Active, Evacuating, Finished }

    public sealed class RaidState
    {
        public const int PreparationSeconds = 20;
        public const int EvacuationSeconds = 30;
        public RaidPhase Phase = RaidPhase.Waiting;
        public string Id = "";
        public string Result = "";
        public long Revision;
        public List<Member> Members = new List<Member>();
        /// <summary>
        /// Now at which the current timed phase ends, and the raid's length that Active gets
        /// after the preparation.
        /// </summary>
        public double EndsAt;
        public double Length;

        private bool Running => Phase == RaidPhase.Preparing || Phase == RaidPhase.Active || Phase == RaidPhase.Evacuating;

        public double Remaining(double now) => Running ? Math.Max(0, EndsAt - now) : 0;

        public bool Tick(double now)
        {
            bool changed = false;
            while (Running && now >= EndsAt)
            {
                changed = true;
                if (Phase == RaidPhase.Preparing) { Phase = RaidPhase.Active; EndsAt += Length; Result = "Рейд начался."; }
                else if (Phase == RaidPhase.Active) { Phase = RaidPhase.Finished; Result = "Время рейда вышло."; }
                else { Phase = RaidPhase.Finished; Result = "Эвакуация завершена."; }
            }
            if (changed) Revision++;
            return changed;
        }

        public bool RefreshMembers(IEnumerable<Member> online)
        {
            if (!Running) return false;
            List<Member> list = online.ToList();
            bool changed = false;
            foreach (Member m in Members)
            {
                Member o = list.FirstOrDefault(x => x.Id == m.Id);
                string name = o?.Name ?? m.Name;
                if (m.Connected == (o != null) && m.Name == name) continue;
                m.Connected = o != null; m.Name = name; changed = true;
            }
            if (changed) Revision++;
            return changed;
        }

        public string Execute(string action, int seconds, bool admin, double now, IEnumerable<Member> online)
        {
            if (action == "sync" || action == "status")
                return $"Фаза: {Phase}; рейд: {(Id == "" ? "—" : Id)}; осталось {Math.Ceiling(Remaining(now))} с. {Result}";
            if (action != "start" && action != "extract" && action != "finish" && action != "reset")
                return "Неизвестная команда: " + action;
            if (!admin) return "Команда доступна только администратору.";
            switch (action)
            {
                case "start":
                    if (seconds < 10 || seconds > 2700) return "Длительность рейда: от 10 до 2700 секунд.";
                    if (Running) return "Рейд уже идёт.";
                    Phase = RaidPhase.Preparing; Id = Guid.NewGuid().ToString("N").Substring(0, 8);
                    Length = seconds; EndsAt = now + PreparationSeconds;
                    Members = online.Select(m => m.Copy()).ToList();
                    Result = $"Подготовка к рейду {Id}: {PreparationSeconds} с, затем {seconds} с.";
                    break;
                case "extract":
                    if (Phase != RaidPhase.Active) return "Эвакуация возможна только во время рейда.";
                    Phase = RaidPhase.Evacuating; EndsAt = now + EvacuationSeconds;
                    Result = $"Эвакуация: {EvacuationSeconds} с.";
                    break;
                case "finish":
                    if (!Running) return "Рейд не идёт.";
                    Phase = RaidPhase.Finished; Result = "Рейд завершён администратором.";
                    break;
                default:
                    Phase = RaidPhase.Waiting; Id = ""; Members = new List<Member>(); Result = "Рейд сброшен.";
                    break;
            }
            Revision++;
            return Result;
        }

        public RaidState Copy()
        {
            RaidState copy = (RaidState)MemberwiseClone();
            copy.Members = Members.Select(m => m.Copy()).ToList();
            return copy;
        }
    }

    public sealed class RaidStore
    {
        public string FilePath { get; }

        public RaidStore(string filePath) { FilePath = filePath; }

        public void Save(RaidState state, double now, DateTime utcNow)
        {
            XElement raid = new XElement("raid",
                new XElement("phase", state.Phase), new XElement("id", state.Id),
                new XElement("result", state.Result), new XElement("revision", state.Revision),
                new XElement("remaining", state.Remaining(now)), new XElement("length", state.Length),
                new XElement("savedUtc", utcNow),
                new XElement("members", state.Members.Select(m => new XElement("member",
                    new XAttribute("id", m.Id), new XAttribute("name", m.Name), new XAttribute("connected", m.Connected)))));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
            // The temporary file is moved over the old one only once it is complete.
            string temp = FilePath + ".tmp";
            raid.Save(temp);
            File.Move(temp, FilePath, true);
        }

        public RaidState Load(double now, DateTime utcNow, out string source)
        {
            source = "new";
            if (!File.Exists(FilePath)) return new RaidState();
            XElement raid = XElement.Load(FilePath);
            double downtime = Math.Max(0, (utcNow - (DateTime)raid.Element("savedUtc")).TotalSeconds);
            RaidState state = new RaidState
            {
                Phase = Enum.Parse<RaidPhase>(raid.Element("phase").Value), Id = raid.Element("id").Value,
                Result = raid.Element("result").Value, Revision = (long)raid.Element("revision"),
                Length = (double)raid.Element("length"),
                EndsAt = now + (double)raid.Element("remaining") - downtime,
                Members = raid.Element("members").Elements("member").Select(m => new Member(
                    m.Attribute("id").Value, m.Attribute("name").Value, (bool)m.Attribute("connected"))).ToList()
            };
            source = "file";
            return state;
        }
    }

    public sealed class SnapshotOrder
    {
        private readonly HashSet<string> replaced = new HashSet<string>();
        private string epoch;
        private long sequence;

        public bool Accept(string snapshotEpoch, long snapshotSequence)
        {
            if (replaced.Contains(snapshotEpoch) || snapshotEpoch == epoch && snapshotSequence <= sequence) return false;
            if (epoch != null && snapshotEpoch != epoch) replaced.Add(epoch);
            epoch = snapshotEpoch; sequence = snapshotSequence;
            return true;
        }

        public void Reset() { replaced.Clear(); epoch = null; sequence = 0; }
    }
}
