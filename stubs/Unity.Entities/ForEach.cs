// Stand-in for Unity.Entities Entities.ForEach (working): EntityQueryBuilder and the JobComponentSystem lambda description, bound by reflection.
using System;
using System.Linq;
using System.Reflection;
using Unity.Jobs;

namespace Unity.Entities
{
    // The lambda shapes the game uses: V = by value (Entity, int entityInQueryIndex, a managed component, a DynamicBuffer), R = ref component.
    public delegate void F_V<T0>(T0 t0);
    public delegate void F_R<T0>(ref T0 t0);
    public delegate void F_VR<T0, T1>(T0 t0, ref T1 t1);
    public delegate void F_RR<T0, T1>(ref T0 t0, ref T1 t1);
    public delegate void F_VVV<T0, T1, T2>(T0 t0, T1 t1, T2 t2);
    public delegate void F_VRV<T0, T1, T2>(T0 t0, ref T1 t1, T2 t2);
    public delegate void F_VVR<T0, T1, T2>(T0 t0, T1 t1, ref T2 t2);
    public delegate void F_VRR<T0, T1, T2>(T0 t0, ref T1 t1, ref T2 t2);
    public delegate void F_RRR<T0, T1, T2>(ref T0 t0, ref T1 t1, ref T2 t2);
    public delegate void F_VVRR<T0, T1, T2, T3>(T0 t0, T1 t1, ref T2 t2, ref T3 t3);
    public delegate void F_VRRR<T0, T1, T2, T3>(T0 t0, ref T1 t1, ref T2 t2, ref T3 t3);
    public delegate void F_RRRR<T0, T1, T2, T3>(ref T0 t0, ref T1 t1, ref T2 t2, ref T3 t3);
    public delegate void F_VVRRR<T0, T1, T2, T3, T4>(T0 t0, T1 t1, ref T2 t2, ref T3 t3, ref T4 t4);
    public delegate void F_VRRRR<T0, T1, T2, T3, T4>(T0 t0, ref T1 t1, ref T2 t2, ref T3 t3, ref T4 t4);
    public delegate void F_VVRRRR<T0, T1, T2, T3, T4, T5>(T0 t0, T1 t1, ref T2 t2, ref T3 t3, ref T4 t4, ref T5 t5);
    public delegate void F_VRRRRR<T0, T1, T2, T3, T4, T5>(T0 t0, ref T1 t1, ref T2 t2, ref T3 t3, ref T4 t4, ref T5 t5);
    public delegate void F_VVRRRRR<T0, T1, T2, T3, T4, T5, T6>(T0 t0, T1 t1, ref T2 t2, ref T3 t3, ref T4 t4, ref T5 t5, ref T6 t6);
    public delegate void F_VRRRRRR<T0, T1, T2, T3, T4, T5, T6>(T0 t0, ref T1 t1, ref T2 t2, ref T3 t3, ref T4 t4, ref T5 t5, ref T6 t6);

    public struct EntityQueryBuilder
    {
        readonly ComponentSystemBase m_System;
        readonly Type[] m_All, m_Any, m_None;

        internal EntityQueryBuilder(ComponentSystemBase system) : this(system, Type.EmptyTypes, Type.EmptyTypes, Type.EmptyTypes) { }

        EntityQueryBuilder(ComponentSystemBase system, Type[] all, Type[] any, Type[] none)
        {
            m_System = system;
            m_All = all;
            m_Any = any;
            m_None = none;
        }

        internal EntityQueryBuilder With(Type[] all = null, Type[] any = null, Type[] none = null) =>
            new EntityQueryBuilder(m_System, m_All.Concat(all ?? Type.EmptyTypes).ToArray(), m_Any.Concat(any ?? Type.EmptyTypes).ToArray(), m_None.Concat(none ?? Type.EmptyTypes).ToArray());

        public EntityQueryBuilder WithAll<T0>() => With(all: new[] { typeof(T0) });
        public EntityQueryBuilder WithAll<T0, T1>() => With(all: new[] { typeof(T0), typeof(T1) });
        public EntityQueryBuilder WithAll<T0, T1, T2>() => With(all: new[] { typeof(T0), typeof(T1), typeof(T2) });
        /// <summary>
        /// The ReadOnly variants add the same All types as WithAll, without the read-only access
        /// mode Unity records.
        /// </summary>
        public EntityQueryBuilder WithAllReadOnly<T0>() => WithAll<T0>();
        public EntityQueryBuilder WithAllReadOnly<T0, T1>() => WithAll<T0, T1>();
        public EntityQueryBuilder WithAllReadOnly<T0, T1, T2>() => WithAll<T0, T1, T2>();
        public EntityQueryBuilder WithAny<T0>() => With(any: new[] { typeof(T0) });
        public EntityQueryBuilder WithAny<T0, T1>() => With(any: new[] { typeof(T0), typeof(T1) });
        public EntityQueryBuilder WithNone<T0>() => With(none: new[] { typeof(T0) });
        public EntityQueryBuilder WithNone<T0, T1>() => With(none: new[] { typeof(T0), typeof(T1) });
        public EntityQueryBuilder WithNone<T0, T1, T2>() => With(none: new[] { typeof(T0), typeof(T1), typeof(T2) });
        public EntityQueryBuilder WithNone<T0, T1, T2, T3>() => With(none: new[] { typeof(T0), typeof(T1), typeof(T2), typeof(T3) });
        public EntityQueryBuilder WithNone<T0, T1, T2, T3, T4>() => With(none: new[] { typeof(T0), typeof(T1), typeof(T2), typeof(T3), typeof(T4) });
        public EntityQueryBuilder WithNone(params ComponentType[] componentTypes) => With(none: componentTypes.Select(c => c.Type).ToArray());

        public EntityQuery ToEntityQuery() => m_System.Register(new EntityQuery(m_System.EntityManager, m_All, m_Any, m_None));

        public void ForEach<T0>(F_V<T0> f) => Run(f);
        public void ForEach<T0>(F_R<T0> f) => Run(f);
        public void ForEach<T0, T1>(F_VR<T0, T1> f) => Run(f);
        public void ForEach<T0, T1>(F_RR<T0, T1> f) => Run(f);
        public void ForEach<T0, T1, T2>(F_VVV<T0, T1, T2> f) => Run(f);
        public void ForEach<T0, T1, T2>(F_VRV<T0, T1, T2> f) => Run(f);
        public void ForEach<T0, T1, T2>(F_VVR<T0, T1, T2> f) => Run(f);
        public void ForEach<T0, T1, T2>(F_VRR<T0, T1, T2> f) => Run(f);
        public void ForEach<T0, T1, T2>(F_RRR<T0, T1, T2> f) => Run(f);
        public void ForEach<T0, T1, T2, T3>(F_VVRR<T0, T1, T2, T3> f) => Run(f);
        public void ForEach<T0, T1, T2, T3>(F_VRRR<T0, T1, T2, T3> f) => Run(f);
        public void ForEach<T0, T1, T2, T3>(F_RRRR<T0, T1, T2, T3> f) => Run(f);
        public void ForEach<T0, T1, T2, T3, T4>(F_VVRRR<T0, T1, T2, T3, T4> f) => Run(f);
        public void ForEach<T0, T1, T2, T3, T4>(F_VRRRR<T0, T1, T2, T3, T4> f) => Run(f);
        public void ForEach<T0, T1, T2, T3, T4, T5>(F_VVRRRR<T0, T1, T2, T3, T4, T5> f) => Run(f);
        public void ForEach<T0, T1, T2, T3, T4, T5>(F_VRRRRR<T0, T1, T2, T3, T4, T5> f) => Run(f);
        public void ForEach<T0, T1, T2, T3, T4, T5, T6>(F_VVRRRRR<T0, T1, T2, T3, T4, T5, T6> f) => Run(f);
        public void ForEach<T0, T1, T2, T3, T4, T5, T6>(F_VRRRRRR<T0, T1, T2, T3, T4, T5, T6> f) => Run(f);

        // The component a parameter asks for: none for Entity and int (entityInQueryIndex), the element type for a DynamicBuffer.
        static Type ComponentOf(Type t) =>
            t == typeof(Entity) || t == typeof(int) ? null :
            t.IsGenericType && t.GetGenericTypeDefinition() == typeof(DynamicBuffer<>) ? t.GetGenericArguments()[0] : t;

        // Calls the lambda for a snapshot of the matching entities, skipping those gone or no longer matching, and writes changed ref parameters back.
        internal void Run(Delegate lambda)
        {
            var parameters = lambda.GetType().GetMethod("Invoke").GetParameters();
            var types = parameters.Select(p => p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType).ToArray();
            var manager = m_System.EntityManager;
            var query = m_System.Register(new EntityQuery(manager, m_All.Concat(types.Select(ComponentOf).Where(t => t != null)), m_Any, m_None));
            var entities = query.MatchingEntities();
            var args = new object[types.Length];
            var before = new object[types.Length];
            for (int i = 0; i < entities.Count; i++)
            {
                var entity = entities[i];
                if (!query.Matches(manager.ArchetypeOf(entity))) continue;
                for (int p = 0; p < types.Length; p++) args[p] = before[p] = Argument(manager, entity, i, types[p]);
                lambda.Method.Invoke(lambda.Target, BindingFlags.DoNotWrapExceptions, null, args, null);
                // Ref arguments are boxed copies, written back only after the lambda returns and
                // only if changed, whereas Unity passes a ref into chunk memory, so a read of that
                // component through EntityManager inside the lambda still sees the old value here.
                for (int p = 0; p < types.Length; p++)
                    if (parameters[p].ParameterType.IsByRef && !Equals(args[p], before[p]) && manager.HasComponent(entity, types[p]))
                        manager.SetBoxed(entity, types[p], args[p]);
            }
        }

        static object Argument(EntityManager manager, Entity entity, int index, Type type)
        {
            if (type == typeof(Entity)) return entity;
            if (type == typeof(int)) return index;
            var component = ComponentOf(type);
            var value = manager.GetBoxed(entity, component);
            return component == type ? value : Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { value }, null);
        }
    }

    // JobComponentSystem's Entities: the lambda runs at Schedule.
    public struct ForEachLambdaJobDescriptionJCS
    {
        readonly EntityQueryBuilder m_Builder;
        readonly Delegate m_Lambda;

        internal ForEachLambdaJobDescriptionJCS(EntityQueryBuilder builder, Delegate lambda)
        {
            m_Builder = builder;
            m_Lambda = lambda;
        }

        public ForEachLambdaJobDescriptionJCS WithAll<T0>() => new ForEachLambdaJobDescriptionJCS(m_Builder.WithAll<T0>(), m_Lambda);
        public ForEachLambdaJobDescriptionJCS WithNone<T0>() => new ForEachLambdaJobDescriptionJCS(m_Builder.WithNone<T0>(), m_Lambda);
        public ForEachLambdaJobDescriptionJCS WithNone<T0, T1>() => new ForEachLambdaJobDescriptionJCS(m_Builder.WithNone<T0, T1>(), m_Lambda);

        public ForEachLambdaJobDescriptionJCS ForEach<T0, T1>(F_VR<T0, T1> f) => new ForEachLambdaJobDescriptionJCS(m_Builder, f);
        public ForEachLambdaJobDescriptionJCS ForEach<T0, T1, T2>(F_VVR<T0, T1, T2> f) => new ForEachLambdaJobDescriptionJCS(m_Builder, f);
        public ForEachLambdaJobDescriptionJCS ForEach<T0, T1, T2>(F_VRR<T0, T1, T2> f) => new ForEachLambdaJobDescriptionJCS(m_Builder, f);
        public ForEachLambdaJobDescriptionJCS ForEach<T0, T1, T2, T3>(F_VVRR<T0, T1, T2, T3> f) => new ForEachLambdaJobDescriptionJCS(m_Builder, f);

        public JobHandle Schedule(JobHandle inputDeps)
        {
            // The lambda runs at once on the calling thread without waiting for inputDeps, and
            // inputDeps comes back unchanged; Unity instead schedules a job that depends on
            // inputDeps and returns that job's handle.
            m_Builder.Run(m_Lambda);
            return inputDeps;
        }
    }
}
