/* CTO block: ctrl/step/saturation, traceability link kept whole on one line */
#define LONG_TABLE_SIZE (LONG_BASE_SIZE + LONG_EXTRA_SIZE * LONG_CHANNEL_COUNT)
// A one-line comment longer than the line limit continues as a comment.
const char *long_text = "a string literal that is longer than the line limit";
void long_step(void)
{
                     long_value = long_compute(long_first_input, long_second_input);
}
