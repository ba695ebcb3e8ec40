// Stand-in for the maker's data kernel and migration framework, which no registry serves: an in-memory
// model with only what the steps, their host and their tests call. Objects keep identity across models.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorneTec.Hbc.Data
{
    public interface IObjectBase
    {
    }

    public interface IDataAccessor<T>
    {
        T GetValue(IObjectBase obj);

        void SetValue(IObjectBase obj, T value);
    }

    public interface IRelationAccessor
    {
        IEnumerable<IObjectBase> TopNodes { get; }

        IEnumerable<IObjectBase> Children(IObjectBase parent);

        // TopNodes are the nodes with no parent; a null parent adds one. options (null here) is unused.
        void Add(IObjectBase parent, IObjectBase child, object options);
    }

    public class Access
    {
        public DataAspect DataAspect { get; } = new DataAspect();
    }

    public class DataAspect
    {
        private readonly List<(string Type, IObjectBase Entity)> entities = new();
        private readonly Dictionary<string, object> values = new();
        private readonly Dictionary<string, IRelationAccessor> relations = new();

        public IObjectBase CreateEntity(string type)
        {
            var entity = new Entity();
            AddEntity(type, entity);
            return entity;
        }

        public void AddEntity(string type, IObjectBase entity)
        {
            entities.Add((type, entity));
        }

        public IEnumerable<IObjectBase> GetEntities(string type)
        {
            return entities.Where(e => e.Type == type).Select(e => e.Entity);
        }

        // Every accessor of a name reads the same values.
        public IDataAccessor<T> GetDataAccessor<T>(string name)
        {
            values.TryAdd(name, new DataAccessor<T>());
            return (IDataAccessor<T>)values[name];
        }

        public IRelationAccessor GetRelationAccessor(string name)
        {
            relations.TryAdd(name, new RelationAccessor());
            return relations[name];
        }

        private class Entity : IObjectBase
        {
        }

        private class DataAccessor<T> : IDataAccessor<T>
        {
            private readonly Dictionary<IObjectBase, T> values = new();

            public T GetValue(IObjectBase obj)
            {
                return values.GetValueOrDefault(obj);
            }

            public void SetValue(IObjectBase obj, T value)
            {
                values[obj] = value;
            }
        }

        private class RelationAccessor : IRelationAccessor
        {
            private readonly List<(IObjectBase Parent, IObjectBase Child)> links = new();

            public IEnumerable<IObjectBase> TopNodes
            {
                get
                {
                    return links.Select(link => link.Parent ?? link.Child)
                        .Where(node => !links.Any(link => link.Parent != null && link.Child == node)).Distinct();
                }
            }

            public IEnumerable<IObjectBase> Children(IObjectBase parent)
            {
                return links.Where(link => link.Parent == parent).Select(link => link.Child);
            }

            public void Add(IObjectBase parent, IObjectBase child, object options)
            {
                links.Add((parent, child));
            }
        }
    }
}

namespace TorneTec.Hbc.Data.Kernel.Migration
{
    public interface IMigrationStep
    {
        void Migrate(Access input, Access output, MigrationHelper helper);
    }

    public class MigrationHelper
    {
        private readonly Access input;
        private readonly Access output;

        public MigrationHelper(Access input, Access output)
        {
            this.input = input;
            this.output = output;
        }

        // Carries each entity of oldType into the output under newType; options (null here) is unused.
        public void ReplaceEntityType(string oldType, string newType, object options, Action<IObjectBase> action)
        {
            foreach (var entity in input.DataAspect.GetEntities(oldType))
            {
                output.DataAspect.AddEntity(newType, entity);
                action(entity);
            }
        }
    }

    public class MigrationStepPreConditionAttribute : Attribute
    {
        public MigrationStepPreConditionAttribute(string model, int version)
        {
            Model = model;
            Version = version;
        }

        public string Model { get; }

        public int Version { get; }
    }

    public class MigrationStepPostConditionAttribute : Attribute
    {
        public MigrationStepPostConditionAttribute(string model, int version)
        {
        }
    }

    public class MigrationStepAffectedEntityTypeAttribute : Attribute
    {
        public MigrationStepAffectedEntityTypeAttribute(string entityType)
        {
        }
    }

    public class MigrationStepAffectedRelationAttribute : Attribute
    {
        public MigrationStepAffectedRelationAttribute(string relation)
        {
        }
    }

    public class MigrationStepConfigurationFileAttribute : Attribute
    {
        public MigrationStepConfigurationFileAttribute(string path)
        {
        }
    }
}
