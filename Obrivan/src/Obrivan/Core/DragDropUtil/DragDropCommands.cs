/*
 * Looks up drag-drop commands by target type, including commands registered for base types or
 * interfaces of that type. Registrations are kept per exact type, and lookups build a merged list
 * per requested type and cache it until the next registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrivan.Utils;

namespace Obrivan.Core.DragDropUtil
{
    public class DragDropCommands
    {
        /// <summary>
        /// Holds commands under the exact type they were registered for.
        /// </summary>
        private readonly Dictionary<Type, List<IDragDropCommand>> TypeToCommandListRaw = new Dictionary<Type, List<IDragDropCommand>>();
        /// <summary>
        /// Caches merged lookup results per requested type. A null entry records that a type has no
        /// commands.
        /// </summary>
        private readonly Dictionary<Type, List<IDragDropCommand>> TypeToCommandListExpanded = new Dictionary<Type, List<IDragDropCommand>>();

        public void RegisterCommand(IDragDropCommand command)
        {
            command = command.AssertParameterNotNull("command");
            RegisterCommand(command.TargetType, command);
        }

        public void RegisterCommand(Type targetType, IDragDropCommand command)
        {
            targetType = targetType.AssertParameterNotNull("targetType");
            command = command.AssertParameterNotNull("command");

            // The two types must be related in one direction or the other. A command whose
            // TargetType is a base class may be registered for a derived type, and the reverse
            // also passes; unrelated types throw.
            if (!command.TargetType.IsAssignableFrom(targetType) && !targetType.IsAssignableFrom(command.TargetType))
                throw new ArgumentException(string.Format("Incompatible target type {0} for command {1}!", 
                    targetType.FullName, command.ToString()));

            List<IDragDropCommand> list;

            if (!TypeToCommandListRaw.TryGetValue(targetType, out list) || list == null)
            {
                list = new List<IDragDropCommand>();
                TypeToCommandListRaw.Add(targetType, list);
            }

            list.Add(command);
            // Clearing the cache makes the next lookup rebuild its list, so a new command appears
            // for derived types too.
            TypeToCommandListExpanded.Clear();
        }

        public void UnregisterCommand(IDragDropCommand command)
        {
            // Cached lists are separate copies made by ToList, so the command must also be removed
            // from each of them.
            foreach (var list in TypeToCommandListRaw.Values.Concat(TypeToCommandListExpanded.Values))
            {
                if (list != null)
                {
                    list.Remove(command);
                }
            }
        }

        public IEnumerable<IDragDropCommand> GetCommands(Type targetType)
        {
            List<IDragDropCommand> list;

            if (!TypeToCommandListExpanded.TryGetValue(targetType, out list))
            {
                // Collects the commands of every registered type that the target type can be
                // assigned to. For example, a command registered for a base class is returned when
                // asking for a subclass, in dictionary order.
                list = TypeToCommandListRaw.Keys.Where(t => t.IsAssignableFrom(targetType)).Select(t => TypeToCommandListRaw[t]).SelectMany(cmd => cmd).ToList();

                TypeToCommandListExpanded[targetType] = list.Count > 0 ? list : null;
            }

            return list ?? Enumerable.Empty<IDragDropCommand>();
        }

        /// <summary>
        /// Returns the first command, in merged-list order, that can execute with the given info,
        /// or null when none can.
        /// </summary>
        public IDragDropCommand GetCommand(Type targetType, DragDropInfo param)
        {
            return GetCommands(targetType).FirstOrDefault(c => c.CanExecute(param));
        }
    }
}
