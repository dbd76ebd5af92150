/*
 * Stand-in for the game's jobs, incidents and letters: a job's driver is built from its def, makes
 * its reservations and runs its toils as the game ticks (goto toils walk the pawn one cell a tick,
 * fail conditions end the job); incidents run their def's worker; letters are kept on the stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace Verse.AI
{
    public enum TargetIndex
    {
        None,
        A
    }

    public enum PathEndMode
    {
        None,
        OnCell,
        Touch,
        InteractionCell
    }

    public enum ToilCompleteMode
    {
        Undefined,
        Instant,
        PatherArrival
    }

    public enum JobTag
    {
        Misc
    }

    public struct LocalTargetInfo
    {
        public Thing Thing;

        public static implicit operator LocalTargetInfo(Thing thing) => new LocalTargetInfo { Thing = thing };
    }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA;

        /// <summary>
        /// The index is ignored and targetA always comes back, unlike the game, where each index
        /// names its own target slot.
        /// </summary>
        public LocalTargetInfo GetTarget(TargetIndex ind) => targetA;
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA) => new Job { def = def, targetA = targetA };
    }

    public class ReservationLayerDef : Def
    {
    }

    public static class ReservationUtility
    {
        /// <summary>
        /// maxPawns, stackCount and layer are ignored here, so a thing has one claimant at most;
        /// the game lets several pawns share a reservation up to maxPawns.
        /// </summary>
        public static bool Reserve(this Pawn p, LocalTargetInfo target, Job job, int maxPawns = 1, int stackCount = -1, ReservationLayerDef layer = null, bool errorOnFailed = true)
        {
            Dictionary<Thing, Pawn> reservations = p.Map.reservations;
            if (reservations.TryGetValue(target.Thing, out Pawn claimant) && claimant != p && claimant.CurJob != null)
            {
                if (errorOnFailed)
                {
                    Log.Error(p.Label + " could not reserve " + target.Thing.Label + ": reserved by " + claimant.Label);
                }
                return false;
            }
            reservations[target.Thing] = p;
            return true;
        }
    }

    public class Toil
    {
        public Pawn actor;
        public Action initAction;
        public Action tickAction;
        public ToilCompleteMode defaultCompleteMode = ToilCompleteMode.Instant;
    }

    public static class ToilMaker
    {
        public static Toil MakeToil(string debugName = "MakeToil") => new Toil();
    }

    public static class Toils_Goto
    {
        /// <summary>
        /// The pawn steps one cell a tick straight at the target, moving on x and z together, with
        /// no pathfinding, so nothing ever blocks it; the game's goto toil follows a found path.
        /// </summary>
        public static Toil GotoThing(TargetIndex ind, PathEndMode peMode)
        {
            Toil toil = new Toil { defaultCompleteMode = ToilCompleteMode.PatherArrival };
            toil.tickAction = () =>
            {
                Pawn pawn = toil.actor;
                Thing target = pawn.CurJob.GetTarget(ind).Thing;
                IntVec3 dest = peMode == PathEndMode.InteractionCell ? target.InteractionCell : target.Position;
                if (pawn.Position == dest)
                {
                    pawn.jobs.curDriver.ReadyForNextToil();
                    return;
                }
                pawn.Position += new IntVec3(Math.Sign(dest.x - pawn.Position.x), 0, Math.Sign(dest.z - pawn.Position.z));
            };
            return toil;
        }
    }

    public interface IJobEndable
    {
        Pawn GetActor();

        void AddFailCondition(Func<bool> condition);
    }

    public static class ToilFailConditions
    {
        public static T FailOn<T>(this T f, Func<bool> condition) where T : IJobEndable
        {
            f.AddFailCondition(condition);
            return f;
        }

        public static T FailOnDespawnedOrNull<T>(this T f, TargetIndex ind) where T : IJobEndable
            => f.FailOn(() => !(f.GetActor().CurJob.GetTarget(ind).Thing is Thing t) || !t.Spawned);

        public static T FailOnForbidden<T>(this T f, TargetIndex ind) where T : IJobEndable
            => f.FailOn(() => f.GetActor().CurJob.GetTarget(ind).Thing?.Forbidden == true);
    }

    public abstract class JobDriver : IJobEndable
    {
        public Pawn pawn;
        public Job job;
        private readonly List<Func<bool>> failConditions = new List<Func<bool>>();
        private List<Toil> toils;
        private int curToilIndex = -1;

        public abstract bool TryMakePreToilReservations(bool errorOnFailed);

        protected abstract IEnumerable<Toil> MakeNewToils();

        public Pawn GetActor() => pawn;

        public void AddFailCondition(Func<bool> condition) => failConditions.Add(condition);

        internal void SetupToils()
        {
            toils = MakeNewToils().ToList();
            toils.ForEach(t => t.actor = pawn);
        }

        /// <summary>Starts the next toil, running instant toils at once, until one has to wait.</summary>
        internal void ReadyForNextToil()
        {
            while (!EndedByFailure())
            {
                if (++curToilIndex >= toils.Count)
                {
                    pawn.jobs.EndCurrentJob("Succeeded");
                    return;
                }
                Toil toil = toils[curToilIndex];
                toil.initAction?.Invoke();
                if (pawn.jobs.curDriver != this || toil.defaultCompleteMode != ToilCompleteMode.Instant)
                {
                    return;
                }
            }
        }

        internal void DriverTick()
        {
            if (!EndedByFailure())
            {
                toils[curToilIndex].tickAction?.Invoke();
            }
        }

        private bool EndedByFailure()
        {
            if (failConditions.Any(c => c()))
            {
                pawn.jobs.EndCurrentJob("Incompletable");
                return true;
            }
            return false;
        }
    }

    public class Pawn_JobTracker
    {
        private readonly Pawn pawn;
        public Job curJob;
        public JobDriver curDriver;

        public Pawn_JobTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        /// <summary>
        /// tag and requestQueueing are ignored: the current job always ends and the new one starts
        /// at once, never going into a queue as it can in the game.
        /// </summary>
        public bool TryTakeOrderedJob(Job job, JobTag? tag = JobTag.Misc, bool requestQueueing = false)
        {
            EndCurrentJob("InterruptForced");
            JobDriver driver = (JobDriver)Activator.CreateInstance(job.def.driverClass);
            driver.pawn = pawn;
            driver.job = job;
            curJob = job;
            curDriver = driver;
            if (!driver.TryMakePreToilReservations(true))
            {
                EndCurrentJob("Incompletable");
                return false;
            }
            driver.SetupToils();
            driver.ReadyForNextToil();
            return true;
        }

        internal void JobTrackerTick() => curDriver?.DriverTick();

        /// <summary>
        /// After a job ends the pawn is left idle, while the game's tracker goes on to find its
        /// next job.
        /// </summary>
        internal void EndCurrentJob(string condition)
        {
            if (curJob == null)
            {
                return;
            }
            Console.WriteLine("Job " + curJob.def.defName + " of " + pawn.Label + " ended: " + condition);
            foreach (Thing reserved in pawn.Map.reservations.Where(r => r.Value == pawn).Select(r => r.Key).ToList())
            {
                pawn.Map.reservations.Remove(reserved);
            }
            curJob = null;
            curDriver = null;
        }
    }
}

namespace Verse
{
    public class LookTargets
    {
        public IntVec3 cell;
        public Map map;

        public LookTargets(IntVec3 cell, Map map)
        {
            this.cell = cell;
            this.map = map;
        }
    }

    public class DiaOption
    {
        public string text;

        public DiaOption(string text)
        {
            this.text = text;
        }
    }

    public abstract class Letter : IExposable
    {
        public LetterDef def;
        public string label;
        public string text;
        public LookTargets lookTargets;

        /// <summary>
        /// lookTargets is not saved, so a loaded letter has none, unlike the game's letters.
        /// </summary>
        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref label, "label");
            Scribe_Values.Look(ref text, "text");
        }
    }

    public class ChoiceLetter : Letter
    {
        public virtual IEnumerable<DiaOption> Choices
        {
            get
            {
                yield return Option_Close;
            }
        }

        protected DiaOption Option_Close => new DiaOption("Close");

        public virtual bool CanDismissWithRightClick => true;
    }

    public static class LetterMaker
    {
        public static Letter MakeLetter(string label, string text, LetterDef def, LookTargets lookTargets = null)
        {
            Letter letter = (Letter)Activator.CreateInstance(def.letterClass);
            letter.def = def;
            letter.label = label;
            letter.text = text;
            letter.lookTargets = lookTargets;
            return letter;
        }
    }

    public class LetterStack : IExposable
    {
        private List<Letter> letters = new List<Letter>();

        public List<Letter> LettersListForReading => letters;

        public void ReceiveLetter(string label, string text, LetterDef textLetterDef, LookTargets lookTargets = null)
            => ReceiveLetter(LetterMaker.MakeLetter(label, text, textLetterDef, lookTargets));

        public void ReceiveLetter(Letter let)
        {
            letters.Add(let);
            Console.WriteLine("Letter: " + let.label + " - " + let.text);
        }

        public void ExposeData() => Scribe_Collections.Look(ref letters, "letters", LookMode.Deep);
    }
}

namespace RimWorld
{
    using Verse;

    public interface IIncidentTarget
    {
    }

    public class IncidentParms
    {
        public IIncidentTarget target;
        public bool forced;
    }

    public class IncidentDef : Def
    {
        public Type workerClass;
        private IncidentWorker workerInt;

        public IncidentWorker Worker
        {
            get
            {
                if (workerInt == null)
                {
                    workerInt = (IncidentWorker)Activator.CreateInstance(workerClass);
                    workerInt.def = this;
                }
                return workerInt;
            }
        }
    }

    public class IncidentWorker
    {
        public IncidentDef def;

        public bool TryExecute(IncidentParms parms) => TryExecuteWorker(parms);

        protected virtual bool TryExecuteWorker(IncidentParms parms) => false;
    }
}
