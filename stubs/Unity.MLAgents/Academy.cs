// Stand-in for the learning toolkit: the academy, its environment parameters and the agent.
using System;
using System.Collections.Generic;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Policies;
using UnityEngine;

namespace Unity.MLAgents
{
    /// <summary>One per scene; it steps every agent once per fixed step, after physics.</summary>
    public class Academy
    {
        static Academy s_Instance;
        readonly int m_Scene = Host.scene;
        readonly List<Agent> m_Agents = new List<Agent>();
        bool m_Started;

        public static Academy Instance
        {
            get
            {
                if (s_Instance == null || s_Instance.m_Scene != Host.scene)
                {
                    s_Instance = new Academy();
                    Host.afterPhysics += s_Instance.EnvironmentStep;
                }
                return s_Instance;
            }
        }

        /// <summary>False: no trainer process connects here.</summary>
        public bool IsCommunicatorOn => false;
        public EnvironmentParameters EnvironmentParameters { get; } = new EnvironmentParameters();
        public event Action OnEnvironmentReset;

        internal void Add(Agent agent) => m_Agents.Add(agent);

        /// <summary>The first step resets the environment and begins every agent's episode; later steps act on requested decisions.</summary>
        void EnvironmentStep()
        {
            if (!m_Started)
            {
                m_Started = true;
                OnEnvironmentReset?.Invoke();
                foreach (var agent in m_Agents.ToArray())
                    agent.OnEpisodeBegin();
                return;
            }
            foreach (var agent in m_Agents.ToArray())
                agent.Act();
        }
    }

    public class EnvironmentParameters
    {
        readonly Dictionary<string, float> m_Values = new Dictionary<string, float>();

        public float GetWithDefault(string key, float defaultValue) => m_Values.TryGetValue(key, out var v) ? v : defaultValue;

        /// <summary>Set by the host; stands for a value the trainer would send.</summary>
        public void Set(string key, float value) => m_Values[key] = value;
    }

    public class Agent : MonoBehaviour
    {
        bool m_Initialized;
        bool m_DecisionRequested;
        float m_Reward;

        void OnEnable()
        {
            if (m_Initialized)
                return;
            m_Initialized = true;
            Academy.Instance.Add(this);
            Initialize();
        }

        public virtual void Initialize() { }
        public virtual void OnEpisodeBegin() { }
        public virtual void OnActionReceived(ActionBuffers actionBuffers) { }
        public virtual void Heuristic(in ActionBuffers actionsOut) { }

        public void SetReward(float reward) => m_Reward = reward;

        /// <summary>The reward last set.</summary>
        public float GetReward() => m_Reward;

        /// <summary>Begins the next episode at once.</summary>
        public void EndEpisode() => OnEpisodeBegin();

        public void RequestDecision() => m_DecisionRequested = true;

        /// <summary>With no trainer, a requested decision takes its actions from Heuristic: one discrete value per branch.</summary>
        internal void Act()
        {
            if (!m_DecisionRequested)
                return;
            m_DecisionRequested = false;
            var actions = new ActionBuffers(new int[GetComponent<BehaviorParameters>().branchSizes.Length]);
            Heuristic(in actions);
            OnActionReceived(actions);
        }
    }
}

namespace Unity.MLAgents.Policies
{
    /// <summary>Holds an agent's discrete action branch sizes.</summary>
    public class BehaviorParameters : MonoBehaviour
    {
        public int[] branchSizes;
    }
}

namespace Unity.MLAgents.Actuators
{
    public readonly struct ActionBuffers
    {
        public ActionBuffers(int[] discreteActions)
        {
            DiscreteActions = new ActionSegment<int>(discreteActions);
        }

        public ActionSegment<int> DiscreteActions { get; }
    }

    public readonly struct ActionSegment<T> where T : struct
    {
        readonly T[] m_Array;

        public ActionSegment(T[] array)
        {
            m_Array = array;
        }

        public T this[int index]
        {
            get => m_Array[index];
            set => m_Array[index] = value;
        }
    }
}
