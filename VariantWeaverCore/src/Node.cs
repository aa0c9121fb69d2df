/*
 * Holds the serializable data of one graph node, whose kind defaults to "Message". Many fields are
 * grouped by prefix for particular uses such as dialogue, options, timers and objectives. Links to
 * other nodes are id strings held in next, otherwise, nextLinks and falseLinks. The x, y, width
 * and height fields place and size the node. Every list field starts as an empty list rather than
 * null.
 */
using System;
using System.Collections.Generic;
namespace VariantWeaver.Core
{
    [Serializable]
    public class Node
    {
        public bool global, append;
        public float textSpeed;
        public bool waitForAudio, dialoguePortrait, dialogueRichText, dialogueNarrator;
        public double timerSeconds;
        public List<GraphArgument> callArguments = new List<GraphArgument>();
        public List<GraphParameterBinding> parameterBindings = new List<GraphParameterBinding>();
        public string id = Id.New();
        public string kind = "Message";
        public string text = "";
        public string key = "";
        public string reference = "";
        public string next = "";
        public string otherwise = "";
        public string scope = "Player";
        public double number = 1;
        public string sizeDuration = "Permanent";
        public string sizeComparison = "Equal";
        public float x = 50, y = 50;
        public string optionGroup = "Conversation";
        public string optionQuestKey = "";
        public string optionRewardKit = "";
        public string optionLockedText = "";
        public bool optionShowLocked = true;
        public List<DialogueRequirement> optionRequirements = new List<DialogueRequirement>();
        public List<QuestObjective> questObjectives = new List<QuestObjective>();
        public string dialogueColor = "#F2DDB2";
        public string dialogueGesture = "";
        public string dialogueAudio = "";
        /// <summary>
        /// These narrator defaults, "female" at speed 1, fall within what NarrationText.CacheKey
        /// accepts.
        /// </summary>
        public string dialogueNarratorVoice = "female";
        public float dialogueNarratorSpeed = 1f;
        public string dialogueSpokenText = "";
        public string timerMode = "Expire";
        public string timerUnit = "Minutes";
        public string keyScope = "Chest";
        public string objectiveItem = "";
        public string destination = "";
        public int objectiveCount = 1;
        public float width = 320f;
        public float height = 200f;
        public List<Choice> choices = new List<Choice>();
        public List<string> nextLinks = new List<string>();
        public List<string> falseLinks = new List<string>();
    }
}
