/*
 * Pairs a task definition with the statistic value recorded when the task started, so progress is
 * measured against that baseline. Its implicit bool conversion is true only when the definition is
 * present, and the extension methods and controllers use it as their null check. A nested JSON
 * adapter, registered globally at startup, saves the definition by its Id hash and restores it
 * through ContentLookup.
 */
using JalteRio.ChefKnight.Economy;
using Unity.Serialization.Json;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    [System.Serializable] public struct TaskInstance
    {
        public TaskDefinition task;
        public ulong baseline;
      
        public TaskInstance(TaskDefinition task, ulong baselineValue)
        {
            this.task = task;
            baseline = baselineValue;
        }
      
        /// <summary>
        /// Relies on the definition's own bool conversion, so a missing definition yields false.
        /// </summary>
        public static implicit operator bool(in TaskInstance task) => task.task;
        public static implicit operator TaskDefinition(in TaskInstance task) => task.task;

        internal class JsonAdapter : IJsonAdapter<TaskInstance>
        {
            /// <summary>
            /// SubsystemRegistration is the earliest runtime load stage, so the adapter is
            /// registered before scenes load.
            /// </summary>
            [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
            private static void RegisterAdapter()
            {
                JsonSerialization.AddGlobalAdapter(new JsonAdapter());
            }

            void IJsonAdapter<TaskInstance>.Serialize(in JsonSerializationContext<TaskInstance> context, TaskInstance task)
            {
                context.Writer.WriteBeginObject();
                // An instance without a definition writes a default Hash128 as its Id.
                context.SerializeValue("Id", task ? task.task.Id : default(Hash128));
                // Written as a raw literal, so the baseline appears as a bare decimal number in
                // the JSON.
                context.Writer.WriteKeyValueLiteral("baseline", task.baseline.ToString());
                context.Writer.WriteEndObject();
            }

            TaskInstance IJsonAdapter<TaskInstance>.Deserialize(in JsonDeserializationContext<TaskInstance> context)
            {
                // A missing Id, an unknown hash or content of another type all leave the
                // definition null, giving an instance that tests false instead of throwing.
                TaskDefinition definition = null;
                if (context.SerializedValue.TryGetValue("Id", out SerializedValueView idView) &&
                    ContentLookup.TryResolve(context.DeserializeValue<Hash128>(idView), out ContentDefinition content) &&
                    content is TaskDefinition resolved)
                {
                    definition = resolved;
                }

                // A missing baseline defaults to 0, so the whole current stat value counts as
                // progress.
                ulong baselineValue = 0;
                if (context.SerializedValue.TryGetValue("baseline", out SerializedValueView baselineView))
                {
                    baselineValue = baselineView.AsUInt64();
                }

                return new TaskInstance(definition, baselineValue);
            }
        }
    }
    
}
