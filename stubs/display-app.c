/* Stand-in for the wall's display app: it shows nothing and runs until it is killed. */
#include <unistd.h>

int main(void) {
    for (;;)
        pause();
}
