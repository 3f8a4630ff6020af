/*
 * Picks the active player unit's next action by fixed, tie-broken rules so the same state always
 * yields the same choice. TryChoose tries, in order: a heal on a badly hurt ally, an ability on an
 * enemy, a move to a reachable cell nearer the enemies, an ally or self ability, and finally
 * ending the turn. Act runs each ability pass. ApproachDistances supplies a cost-to-nearest-enemy
 * map for choosing a move.
 */
using System;
using System.Linq;
using IxlaLix.Tactics.Combat;

namespace IxlaLix.Tactics.OnlinePve02.Presentation
{
    /// <summary>
    /// 交差点の判断は決定的な単一ロジックに閉じ込める。
    /// </summary>
    internal static class CrossroadsD1AutoDecision
    {
        /// <summary>
        /// Kind is "Move", "EndTurn", "BasicAttack" or "UseAbility". Destination is set only for
        /// Move, and Ability and Target only for the two ability kinds.
        /// </summary>
        internal readonly struct Choice
        {
            internal readonly string Kind;
            internal readonly string Ability;
            internal readonly string Target;
            internal readonly GridCoordinate Destination;
            internal readonly Facing Facing;
            internal Choice(string kind, string ability, string target, GridCoordinate destination, Facing facing) { Kind=kind; Ability=ability; Target=target; Destination=destination; Facing=facing; }
        }

        internal static bool TryChoose(CombatState state, out Choice choice)
        {
            choice = default(Choice);
            // Only a living player unit gets a choice. Every other case returns false with a
            // default Choice.
            if (state == null || state.IsCompleted || !state.TryGetUnit(state.ActiveUnitId, out CombatUnit actor) ||
                !actor.IsAlive || actor.Team != CombatTeam.Player) return false;
            var enemies = state.Units.Where(u => u.IsAlive && u.Team != actor.Team).OrderBy(u => Distance(actor.Coordinate,u.Coordinate)).ThenBy(u=>u.Id,StringComparer.Ordinal).ToArray();
            Facing facing;
            if (enemies.Length == 0) facing = actor.Facing;
            else { int dx=enemies[0].Coordinate.X-actor.Coordinate.X,dz=enemies[0].Coordinate.Z-actor.Coordinate.Z; facing=Math.Abs(dx)>=Math.Abs(dz)?(dx>=0?Facing.East:Facing.West):(dz>=0?Facing.North:Facing.South); }
            if (state.CanAct)
            {
                Choice? healing = Act(state,actor,true,false); if (healing != null) { choice=healing.Value; return true; }
                Choice? offense = Act(state,actor,false,false); if (offense != null) { choice=offense.Value; return true; }
            }
            if (state.CanAct && !state.HasActiveUnitMoved && enemies.Length>0)
            {
                MovementRange range = MovementQuery.Calculate(state, actor.Id);
                var distances = ApproachDistances(state, actor, enemies);
                // If no enemy can reach the actor's cell, the baseline is int.MaxValue, so any
                // cell in the map counts as an improvement.
                int original = distances.TryGetValue(actor.Coordinate, out int old) ? old : int.MaxValue;
                // Candidates must strictly lower the approach distance. Among them the lowest
                // distance wins, then the cheapest move cost, then the lowest Z, then the lowest
                // X.
                var destinations = range.ReachableCoordinates
                    .Where(c => distances.TryGetValue(c, out int d) && d < original)
                    .OrderBy(c => distances[c])
                    .ThenBy(c => range.TryGetCost(c, out int cost) ? cost : int.MaxValue)
                    .ThenBy(c => c.Z)
                    .ThenBy(c => c.X)
                    .ToArray();
                if (destinations.Length > 0) { choice=new Choice("Move",null,null,destinations[0],facing); return true; }
            }
            if (state.CanAct) { Choice? support=Act(state,actor,false,true); if (support != null) { choice=support.Value; return true; } }
            choice=new Choice("EndTurn",null,null,default,facing); return true;
        }

        private static Choice? Act(CombatState state, CombatUnit actor, bool healing, bool support)
        {
            // Ability ids missing from the catalog are dropped. The rest run by EnemyPriority,
            // then by ordinal Id, and the first with a usable target wins.
            foreach (AbilitySpec ability in actor.AbilityIds.Select(id => state.AbilityCatalog.TryGet(id, out AbilitySpec spec) ? spec : null).Where(a => a != null).OrderBy(a=>a.EnemyPriority).ThenBy(a=>a.Id,StringComparer.Ordinal))
            {
                bool heal = ability.Effect.Kind == AbilityEffectKind.Heal;
                // The healing pass keeps only Heal effects. The support pass keeps non-heal
                // abilities aimed at allies including self. The offense pass keeps abilities aimed
                // at enemies.
                if (healing ? !heal : support ? (heal || ability.TargetRelation != AbilityTargetRelation.AllyIncludingSelf) : ability.TargetRelation != AbilityTargetRelation.Enemy) continue;
                AbilityTargetQueryResult query = AbilityTargetQuery.Calculate(state, actor.Id, ability.Id);
                if (!query.IsValid) continue;
                // Heal targets must be at or below half HP: 50/100 qualifies, 51/100 does not.
                // They are ranked by HP fraction in millionths, so 30/100 (300000) comes before
                // 40/80 (500000).
                CombatUnit[] targets = query.TargetIds.Select(id => state.TryGetUnit(id, out CombatUnit u) ? u : null)
                    .Where(u => u != null && u.IsAlive && (healing ? u.Team == actor.Team && u.CurrentHP < u.MaxHP && u.CurrentHP * 2L <= u.MaxHP : support ? u.Team == actor.Team : u.Team != actor.Team))
                    .OrderBy(u => healing ? u.CurrentHP * 1000000L / u.MaxHP : (long)Distance(actor.Coordinate,u.Coordinate))
                    .ThenBy(u=>u.Id,StringComparer.Ordinal).ToArray();
                // Ability choices keep the actor's current facing, not the facing computed in
                // TryChoose.
                if (targets.Length > 0) return new Choice(ability.Id=="BasicAttack"?"BasicAttack":"UseAbility",ability.Id,targets[0].Id,default(GridCoordinate),actor.Facing);
            }
            return null;
        }

        private static System.Collections.Generic.Dictionary<GridCoordinate,int> ApproachDistances(CombatState state, CombatUnit actor, CombatUnit[] enemies)
        {
            // Other living units block cells, except units standing on enemy cells, which are the
            // search goals.
            var cells = state.Grid.Cells.ToDictionary(c=>c.Coordinate); var goals=new System.Collections.Generic.HashSet<GridCoordinate>(enemies.Select(u=>u.Coordinate)); var blocked=new System.Collections.Generic.HashSet<GridCoordinate>(state.Units.Where(u=>u.IsAlive && u.Id!=actor.Id && !goals.Contains(u.Coordinate)).Select(u=>u.Coordinate));
            var distance=new System.Collections.Generic.Dictionary<GridCoordinate,int>(); var open=new System.Collections.Generic.HashSet<GridCoordinate>(); foreach(var c in goals){distance[c]=0;open.Add(c);}
            // Runs a multi-source lowest-cost-first search out from the enemies over the four
            // orthogonal neighbours. It skips unwalkable cells, blocked cells and elevation steps
            // above 1. Stepping from n into current costs current's MovementCost, and an overflow
            // throws OverflowException.
            while(open.Count>0){var current=open.OrderBy(c=>distance[c]).ThenBy(c=>c.Z).ThenBy(c=>c.X).First();open.Remove(current);var currentCell=cells[current];foreach(var n in new[]{new GridCoordinate(current.X-1,current.Z),new GridCoordinate(current.X+1,current.Z),new GridCoordinate(current.X,current.Z-1),new GridCoordinate(current.X,current.Z+1)}){if(!cells.TryGetValue(n,out GridCell nextCell)||!nextCell.Walkable||blocked.Contains(n)||Math.Abs(nextCell.Elevation-currentCell.Elevation)>1)continue;int next=checked(distance[current]+currentCell.MovementCost);if(!distance.TryGetValue(n,out int old)||next<old){distance[n]=next;open.Add(n);}}}
            return distance;
        }

        /// <summary>
        /// Manhattan distance, used only to rank units, not cells.
        /// </summary>
        private static int Distance(GridCoordinate a,GridCoordinate b)=>Math.Abs(a.X-b.X)+Math.Abs(a.Z-b.Z);
    }
}
