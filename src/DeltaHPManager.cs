/*
 * Batches HP change events so that repeated hits or heals between the same source and target fire
 * as one summed event when Flush is called. Queue takes a pooled item and fills it. If an equal
 * item is already pending, it folds the new values into that item and returns the temporary one to
 * the pool. Flush fires every pending item, recycles it and empties the table.
 */
using System.Collections.Generic;
using VALRORIO.Configs;

namespace VALRORIO
{
	internal class DeltaHpItem
	{
		internal Warrior target;
		internal Warrior source;
		internal int spellType;
		internal float delta;
		internal DamageType damageType = DamageType.Normal;

		// 只会记录一个非被动的法术type
		private bool isPassiveSpell;

		public void Initiate(Warrior source, Warrior target, int spellType, float delta, DamageType damageType)
		{
			this.source = source;
			this.target = target;
			this.delta = delta;
			this.damageType = damageType;
			this.spellType = spellType;
			var spellConfig = ConfigsManager.Instance.GetSpellConfig(spellType, 0);
			if (spellConfig != null)
			{
				isPassiveSpell = spellConfig.IsPassive;
			}
			else
			{
				// A spell with no config counts as passive, which lets a later non-passive spell
				// take over the reported type.
				isPassiveSpell = true;
			}
		}

		public override bool Equals(object obj)
		{
			DeltaHpItem other = obj as DeltaHpItem;
			if (other == null)
			{
				return false;
			}

			// Items match on target, source and delta sign, so damage and healing stay separate,
			// and a zero delta matches either sign. Example: -30 then -20 from the same source
			// merge into -50, while a later +10 gets its own entry.
			return target == other.target && source == other.source && delta * other.delta >= 0;
		}

		public override int GetHashCode()
		{
			if (target != null)
			{
				return target.GetHashCode() * 17 + source.GetHashCode() * 7;
			}

			return 0;
		}

		public void Delta(int spellType, float delta, DamageType damageType)
		{
			this.delta += delta;
			if (this.spellType != spellType && isPassiveSpell)
			{
				var spellConfig = ConfigsManager.Instance.GetSpellConfig(spellType, 0);
				if (spellConfig != null && !spellConfig.IsPassive)
				{
					this.spellType = spellType;
					isPassiveSpell = false;
				}
			}
			// Once any merged hit was critical, the event stays critical.
			if (this.damageType != DamageType.Critical)
			{
				this.damageType = damageType;
			}
		}

		public void FireEvent()
		{
			if (target != null)
			{
				target.FireOnDeltaHp(source, spellType, delta, damageType);
			}
		}

		public void Clear()
		{
			target = source = null;
			spellType = 0;
			delta = 0;
			damageType = DamageType.Normal;
		}
	}

	/// <summary>
	/// 延迟处理伤害事件
	/// </summary>
	internal class DeltaHpManager
	{
		private Dictionary<DeltaHpItem, DeltaHpItem> deltaHpItems = new Dictionary<DeltaHpItem, DeltaHpItem>();
		private Queue<DeltaHpItem> pool = new Queue<DeltaHpItem>();

		public void Queue(Warrior source, Warrior target, int spellType, float delta, DamageType damageType)
		{
			DeltaHpItem tempValue = Allocate();
			tempValue.Initiate(source, target, spellType, delta, damageType);

			DeltaHpItem item;
			deltaHpItems.TryGetValue(tempValue, out item);
			if (item == null)
			{
				deltaHpItems[tempValue] = tempValue;
			}
			else
			{
				item.Delta(spellType, delta, damageType);
				Recycle(tempValue);
			}
		}

		public void Flush()
		{
			if (deltaHpItems.Count > 0)
			{
				foreach (var i in deltaHpItems.Values)
				{
					i.FireEvent();
					Recycle(i);
				}

				deltaHpItems.Clear();
			}
		}

		public void Clear()
		{
			// Pending items are dropped without firing their events.
			deltaHpItems.Clear();
		}

		private DeltaHpItem Allocate()
		{
			if (pool.Count > 0)
			{
				return pool.Dequeue();
			}

			return new DeltaHpItem();
		}

		private void Recycle(DeltaHpItem item)
		{
			item.Clear();
			pool.Enqueue(item);
		}
	}
}
