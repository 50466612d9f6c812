/*
 * Checks the three pure rule helpers with table-driven cases: ContextBuilder.Select deciding when
 * old transcript lines must fold into a summary, AnswerSizer.Classify sizing the answer a question
 * needs, and BridgePicker spotting questions and choosing a filler phrase. Each case builds its
 * input in code and compares the result directly, with no shared state between tests.
 */
using InterviewCopilot.Models;
using InterviewCopilot.Services;

namespace InterviewCopilot.Tests;

public sealed class AnswerRulesTests
{
    // A 36-character line costs 9 + 4 = 13 tokens.
    [Theory]
    [InlineData(100, 36, 0, 0, 0, false, 0)]        // the budget floor is 2,000 and 1,300 fits it: nothing folds
    [InlineData(100, 36, 0, 3000, 2000, true, 54)]  // the summary's 750 tokens tip it over; 46 newest lines fit 600
    [InlineData(200, 36, 10, 0, 2000, true, 154)]   // counted from the covered head
    [InlineData(3, 4000, 0, 0, 2000, false, 0)]     // too few lines to be worth a summary
    public void ContextBuilder_folds_the_oldest_lines_only_once_they_no_longer_fit(
        int count, int chars, int covered, int summaryChars, int budget, bool needsSummary, int upTo)
    {
        // Each line's text is its index padded with 'x' to exactly chars characters, so every line
        // costs the same number of tokens.
        var all = Enumerable.Range(0, count)
            .Select(i => new TranscriptLine(DateTime.Today, i.ToString().PadRight(chars, 'x'))).ToList();
        // The context already covers the first covered lines and carries a summary of summaryChars
        // characters, which counts against the budget.
        var ctx = new ConversationContext { CoveredCount = covered, Summary = new string('s', summaryChars) };

        var sel = ContextBuilder.Select(all, ctx, budget);

        // The fold decision and the index it folds up to are compared as one pair, so a wrong
        // index fails even when the decision is right.
        Assert.Equal((needsSummary, upTo), (sel.NeedsSummary, sel.SummarizeUpTo));
        // Whatever the decision, the lines handed on are all lines after the covered head, and the
        // summary passes through unchanged.
        Assert.Equal(all.Skip(covered), sel.Lines);
        Assert.Equal(ctx.Summary, sel.Summary);
    }

    [Theory]
    [InlineData("", AnswerLength.Normal)]
    [InlineData("Tell me about a time you disagreed with your manager.", AnswerLength.Long)]
    [InlineData("How would you design a URL shortener?", AnswerLength.Long)]
    [InlineData("Tell me about a time you used Redis. What is Redis?", AnswerLength.Long)]
    [InlineData("Thanks for joining. What's your name?", AnswerLength.Short)]
    [InlineData("What is the difference between TCP and UDP?", AnswerLength.Short)]
    [InlineData("So, can you tell me what is a closure in JavaScript?", AnswerLength.Short)]
    [InlineData("What does useEffect() do?", AnswerLength.Short)]
    [InlineData("What difference did you see with Kubernetes?", AnswerLength.Normal)]
    [InlineData("What is the difference between your last two jobs?", AnswerLength.Normal)]
    [InlineData("What is your favourite food?", AnswerLength.Normal)]
    [InlineData("What is the main reason people still pick Redis over every other cache for storing sessions in big web apps today?", AnswerLength.Normal)]
    public void AnswerSizer_classifies_questions(string question, AnswerLength expected)
        => Assert.Equal(expected, AnswerSizer.Classify(question));

    [Theory]
    [InlineData("", false, false)]
    [InlineData("Really?", false, false)]
    [InlineData("Is that really true?", true, false)]
    [InlineData("tell me about your last project", true, false)]
    [InlineData("I worked at a bank for years", false, false)]
    [InlineData("What's your name, by the way?", true, false)]
    [InlineData("Which office do you work from?", true, false)]
    [InlineData("How would you scale a chat service?", true, true)]
    [InlineData("What did you do next? And then what happened?", true, true)]
    [InlineData("What exactly did the team ship during the second quarter of the year before last?", true, true)]
    public void BridgePicker_tells_questions_and_complex_ones(string line, bool question, bool complex)
    {
        Assert.Equal(question, BridgePicker.LooksLikeQuestion(line));
        Assert.Equal(complex, BridgePicker.IsComplexQuestion(line));
    }

    [Fact]
    public void BridgePicker_never_repeats_the_previous_phrase_while_another_is_left()
    {
        var random = new Random(1);
        // With the seed fixed, twenty picks all land on the one usable phrase: " Right. " is
        // expected to count as the previous "right." despite its spaces and case, and the empty
        // phrase is never chosen.
        for (var i = 0; i < 20; i++)
            Assert.Equal("Sure, so...", BridgePicker.Pick([" Right. ", "", "Sure, so..."], "right.", random));
        // A lone phrase is still returned when it matches the previous one.
        Assert.Equal("Right.", BridgePicker.Pick(["Right."], "Right.", random));
        // When every phrase matches the previous one, nothing is picked.
        Assert.Null(BridgePicker.Pick(["Right.", "right."], "Right.", random));
        // Phrases that are only blank give no pick, even with no previous phrase.
        Assert.Null(BridgePicker.Pick([" ", ""], null, random));
    }
}
