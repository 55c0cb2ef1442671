#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

struct point
{
	int x;
	int y;
	const char *name;
};

volatile int counter;
struct point origin = { 3, 4, "origin" };
char message[16] = "hello";

int square(int v)
{
	return v * v; /* SQUARE */
}

int main(int argc, char **argv)
{
	int total = 0;
	int i;
	for (i = 0; i < 5; i++) /* FOR */
	{
		counter = counter + 1; /* LOOP */
		total += square(i); /* CALL */
	}
	printf("total %d\n", total); /* DONE */
	if (argc > 2)
		for (i = 0; i < 300; i++)
			counter = counter + usleep(10000) + 1; /* RUN */
	return argc > 1 ? atoi(argv[1]) : 3;
}
